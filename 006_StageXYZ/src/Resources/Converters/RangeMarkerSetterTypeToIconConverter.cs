/*
 * Converts a RangeMarkerSetterType in a WPF binding into a BitmapImage found in the application
 * resources by key. It works in the forward direction only, and lookup failures surface as
 * exceptions instead of an empty image.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using StageXYZ.UI.PositionSettings.RangeMarkers;

namespace StageXYZ.Resources.Converters;

public class RangeMarkerSetterTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other value, including null, throws ArgumentException rather than returning a
        // fallback.
        if (value is not RangeMarkerSetterType type)
        {
            throw new ArgumentException("The value must be a RangeMarkerSetterType.", nameof(value));
        }

        // Several members share an icon: StackTop and StackCenterSetTop both use
        // IconStackTopSetTop, StackBottom and StackCenterSetBottom both use
        // IconStackBottomSetBottom, and the two Invalid members show the center icons. A number
        // cast to the enum that matches no member falls to the last arm.
        string resourceName = type switch
        {
            RangeMarkerSetterType.StackInvalid => "IconStackCenter",
            RangeMarkerSetterType.StackEdge => "IconStackEdgeSetEdge",
            RangeMarkerSetterType.StackTop => "IconStackTopSetTop",
            RangeMarkerSetterType.StackCenterSetTop => "IconStackTopSetTop",
            RangeMarkerSetterType.StackCenterSetBottom => "IconStackBottomSetBottom",
            RangeMarkerSetterType.StackBottom => "IconStackBottomSetBottom",
            RangeMarkerSetterType.GridInvalid => "IconGridCenter",
            RangeMarkerSetterType.GridEdge => "IconGridEdge",
            RangeMarkerSetterType.GridLeft => "IconGridLeftSet",
            RangeMarkerSetterType.GridTopLeft => "IconGridTopLeftSet",
            RangeMarkerSetterType.GridTop => "IconGridTopSet",
            RangeMarkerSetterType.GridTopRight => "IconGridTopRightSet",
            RangeMarkerSetterType.GridRight => "IconGridRightSet",
            RangeMarkerSetterType.GridBottomRight => "IconGridBottomRightSet",
            RangeMarkerSetterType.GridBottom => "IconGridBottomSet",
            RangeMarkerSetterType.GridBottomLeft => "IconGridBottomLeftSet",
            _ => throw new Exception($"Unexpected {nameof(RangeMarkerSetterType)}: {type}")
        };

        // TryFindResource returns null for a missing key, and the as cast yields null for a
        // resource that is not a BitmapImage; both cases end in an exception naming the key.
        return (Application.Current.TryFindResource(resourceName) as BitmapImage)
            ?? throw new Exception($"The icon {resourceName} is not found in the resources.");
    }

    /// <summary>
    /// Icons cannot be mapped back to enum values, so bindings using this converter must be
    /// one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
