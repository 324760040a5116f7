/*
 * Lists the stack and grid marker kinds that RangeMarkerTypeToIconConverter maps one-to-one onto
 * icon resources.
 */
namespace StageXYZ.UI.PositionSettings.RangeMarkers;

public enum RangeMarkerType
{
    StackEdge,
    StackTop,
    StackBottom,
    GridEdge,
    GridLeft,
    GridTopLeft,
    GridTop,
    GridTopRight,
    GridRight,
    GridBottomRight,
    GridBottom,
    GridBottomLeft
}
