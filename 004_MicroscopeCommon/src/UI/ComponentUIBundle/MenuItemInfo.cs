using System;
using System.Collections.Immutable;
using System.Windows.Controls;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public class MenuItemInfo
    {
        /// <summary>
        /// Top-level menu headers. In WPF the underscore marks the access key.
        /// </summary>
        public const string ViewMenu = "_View";
        public const string ComponentsMenu = "_Components";
        public const string AdvancedModulesMenu = "_Advanced modules";
        public const string ServiceMenu = "_Service";

        // It can be either a MenuItem or a Separator (it's a bit ugly, but the bundle holds a single property for all these locations),
        // and then the location in the menu is determined by the component
        public Control MenuItem { get; }
        public IImmutableList<string> Location { get; }

        public MenuItemInfo(Control menuItem, IImmutableList<string>? location = null)
        {
            // An empty location is stored in place of null, so Location is never null.
            location ??= ImmutableArray<string>.Empty;

            // Checked once here so consumers can rely on MenuItem being exactly one of the two
            // types.
            if (menuItem is not System.Windows.Controls.MenuItem && menuItem is not Separator)
            {
                throw new System.ArgumentException("Menu item should be either a MenuItem or a Separator", nameof(menuItem));
            }

            this.MenuItem = menuItem;
            this.Location = location;
        }
    }
}
