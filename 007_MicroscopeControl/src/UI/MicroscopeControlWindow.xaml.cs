using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon.UI.ComponentUIBundle;

namespace MicroscopeControl.UI;

/// <summary>
/// The main window: the components' menu items and panels, in component order.
/// </summary>
public partial class MicroscopeControlWindow : Window
{
    public MicroscopeControlWindow(MicroscopeControlViewModel viewModel,
            IImmutableList<PanelInfo> panels,
            IImmutableList<MenuItemInfo> menuItems)
    {
        InitializeComponent();
        DataContext = viewModel;

        foreach (var panel in panels)
        {
            var place = (Panel)FindName(panel.Location.ToString());
            place.Children.Add(panel.Panel);
            // The tab (if any) that holds the place shows.
            for (var parent = LogicalTreeHelper.GetParent(place); parent is not null; parent = LogicalTreeHelper.GetParent(parent))
            {
                if (parent is TabItem tab)
                {
                    tab.Visibility = Visibility.Visible;
                }
            }
        }

        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(tab => tab.Visibility == Visibility.Visible);

        // The top-level menus keep this order whatever order the components add to them; empty ones
        // are dropped.
        var topMenus = new[] { MenuItemInfo.ViewMenu, MenuItemInfo.ComponentsMenu, MenuItemInfo.AdvancedModulesMenu, MenuItemInfo.ServiceMenu }
            .Select(header => new MenuItem { Header = header })
            .ToList();
        topMenus.ForEach(menu => MainMenu.Items.Add(menu));

        foreach (var menuItem in menuItems)
        {
            // Each header of the location is a submenu, made on first use.
            ItemsControl parent = MainMenu;
            foreach (var header in menuItem.Location)
            {
                var submenu = parent.Items.OfType<MenuItem>().FirstOrDefault(item => Equals(item.Header, header));
                if (submenu is null)
                {
                    submenu = new MenuItem { Header = header };
                    parent.Items.Add(submenu);
                }
                parent = submenu;
            }
            parent.Items.Add(menuItem.MenuItem);
        }

        topMenus.Where(menu => menu.Items.Count == 0).ToList().ForEach(menu => MainMenu.Items.Remove(menu));
    }
}
