/*
 * Pairs a UI element with a PanelLocation value in an immutable record.
 */
using System.Windows;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public record PanelInfo(UIElement Panel, PanelLocation Location) {}
}
