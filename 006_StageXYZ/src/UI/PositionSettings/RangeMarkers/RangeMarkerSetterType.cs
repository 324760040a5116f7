/*
 * Lists the stack and grid choices that RangeMarkerSetterTypeToIconConverter maps to icon
 * resources, with the two Invalid members shown as center icons.
 */
namespace StageXYZ.UI.PositionSettings.RangeMarkers;

public enum RangeMarkerSetterType
{
    StackInvalid,
    StackEdge,
    StackTop,
    StackCenterSetTop,
    StackCenterSetBottom,
    StackBottom,
    GridInvalid,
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
