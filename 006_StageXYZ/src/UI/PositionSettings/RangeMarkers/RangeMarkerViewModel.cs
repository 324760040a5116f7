using SoftwareCommon.UI.Core;

namespace StageXYZ.UI.PositionSettings.RangeMarkers;

/// <summary>
/// One marked stage position of a range. Markers compare by reference, so two markers at the same
/// coordinates stay distinct in the editors' collections. The type starts as StackEdge until the
/// editor classifies it.
/// </summary>
public class RangeMarkerViewModel : BaseViewModel
{
    private double _x;
    private double _y;
    private double _z;
    private RangeMarkerType _type;

    public RangeMarkerViewModel(double x, double y, double z)
    {
        _x = x;
        _y = y;
        _z = z;
    }

    public double X
    {
        get => _x;
        set => SetProperty(ref _x, value);
    }

    public double Y
    {
        get => _y;
        set => SetProperty(ref _y, value);
    }

    public double Z
    {
        get => _z;
        set => SetProperty(ref _z, value);
    }

    public RangeMarkerType Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }
}
