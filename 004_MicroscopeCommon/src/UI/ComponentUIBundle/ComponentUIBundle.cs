/*
 * Collects the windows, panels and menu items a component contributes to the user interface, as
 * immutable lists that start empty.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public record ComponentUIBundle
    {
        public IImmutableList<Window> Windows { get; init; }
        public IImmutableList<PanelInfo> Panels { get; init; }
        public IImmutableList<MenuItemInfo> MenuItems { get; init; }

        public ComponentUIBundle()
        {
            Windows = ImmutableList<Window>.Empty;
            Panels = ImmutableList<PanelInfo>.Empty;
            MenuItems = ImmutableList<MenuItemInfo>.Empty;
        }

        /// <summary>
        /// Returns a copy, made with a with-expression, that has the given windows appended. The
        /// original bundle is unchanged, so callers must keep the returned value. AddPanels and
        /// AddMenuItems work the same way.
        /// </summary>
        public ComponentUIBundle AddWindows(IImmutableList<Window> windows)
        {
            return this with { Windows = Windows.AddRange(windows) };
        }
        public ComponentUIBundle AddPanels(IImmutableList<PanelInfo> panels)
        {
            return this with { Panels = Panels.AddRange(panels) };
        }
        public ComponentUIBundle AddMenuItems(IImmutableList<MenuItemInfo> menuItems)
        {
            return this with { MenuItems = MenuItems.AddRange(menuItems) };
        }
    }
}
