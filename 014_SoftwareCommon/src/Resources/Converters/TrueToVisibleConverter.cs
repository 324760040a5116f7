/*
 * A WPF converter that shows an element only for a boolean true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters;

/// <summary>
/// true gives Visible; anything else gives Collapsed.
/// </summary>
public class TrueToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Visible converts back to true, and Collapsed, Hidden or any other value to false, so
        // Hidden does not round-trip.
        return value is Visibility.Visible;
    }
}
