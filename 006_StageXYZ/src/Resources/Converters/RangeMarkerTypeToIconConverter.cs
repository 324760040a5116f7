/*
 * Converts a RangeMarkerType in a WPF binding into the matching BitmapImage from the application
 * resources, one way only. It throws when the value is not that enum or when the icon is missing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using StageXYZ.UI.PositionSettings.RangeMarkers;

namespace StageXYZ.Resources.Converters;

public class RangeMarkerTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not RangeMarkerType type)
        {
            throw new ArgumentException("The value must be a RangeMarkerType.", nameof(value));
        }

        // Each member has its own key, using the plain icon names without the Set suffix that
        // RangeMarkerSetterTypeToIconConverter uses; there are no Invalid or center entries.
        string resourceName = type switch
        {
            RangeMarkerType.StackEdge => "IconStackEdge",
            RangeMarkerType.StackTop => "IconStackTop",
            RangeMarkerType.StackBottom => "IconStackBottom",
            RangeMarkerType.GridEdge => "IconGridEdge",
            RangeMarkerType.GridLeft => "IconGridLeft",
            RangeMarkerType.GridTopLeft => "IconGridTopLeft",
            RangeMarkerType.GridTop => "IconGridTop",
            RangeMarkerType.GridTopRight => "IconGridTopRight",
            RangeMarkerType.GridRight => "IconGridRight",
            RangeMarkerType.GridBottomRight => "IconGridBottomRight",
            RangeMarkerType.GridBottom => "IconGridBottom",
            RangeMarkerType.GridBottomLeft => "IconGridBottomLeft",
            _ => throw new Exception($"Unexpected {nameof(RangeMarkerType)}: {type}")
        };

        // A missing key and a resource that is not a BitmapImage both end in the exception below.
        return (Application.Current.TryFindResource(resourceName) as BitmapImage)
            ?? throw new Exception($"The icon {resourceName} is not found in the resources.");
    }

    /// <summary>
    /// Icons cannot be mapped back to enum values, so bindings must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
