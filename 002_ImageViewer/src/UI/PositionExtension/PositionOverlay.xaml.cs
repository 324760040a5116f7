/*
 * Adds "Add new position" and "Update position" entries to the image context menu and updates
 * their state from the pointer position each time the menu opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ImageViewer.UI.Extensions;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.PositionExtension
{
    public class PositionOverlay : BaseImageOverlay
    {
        readonly PositionOverlayViewModel _viewModel;

        public PositionOverlay(PositionOverlayViewModel viewModel)
        {
            _viewModel = viewModel;

            var menuAddNew = new MenuItem
            {
                Header = "Add new position",
                Command = viewModel.AddNewPositionCommand
            };

            var menuUpdate = new MenuItem { Command = viewModel.UpdatePositionCommand };
            // The header is bound rather than fixed because the label names the position to update
            // and changes each time the menu opens.
            menuUpdate.SetBinding(MenuItem.HeaderProperty, new Binding(nameof(viewModel.UpdatePositionLabel)) { Source = viewModel });

            MenuItems = new Control[]
            {
                new Separator(), 
                menuAddNew, 
                menuUpdate
            };
        }


        public override void OnContextMenuOpening()
        {
            base.OnContextMenuOpening();

            // Must run on every opening, since the commands and the label depend on where the
            // pointer is.
            _viewModel.PrepareCommands(MousePosition);
        }
    }
}
