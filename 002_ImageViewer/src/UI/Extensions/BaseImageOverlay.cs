using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI.Extensions
{
    /// <summary>
    /// What an extension draws on one image display, in image pixels on the display's canvas, and
    /// the items it adds to the display's context menu.
    /// </summary>
    public class BaseImageOverlay : UserControl
    {
        public IEnumerable<Control> MenuItems { get; protected set; } = [];

        /// <summary>
        /// The mouse position in image pixels, null while the mouse is not over the image. Set by
        /// the display.
        /// </summary>
        public Point? MousePosition { get; internal set; }

        /// <summary>
        /// A render transform origin at the overlay's centre.
        /// </summary>
        public Point RenderTransformOriginAsCenter => new(0.5, 0.5);

        /// <summary>
        /// Called by the display before its context menu opens, with MousePosition set.
        /// </summary>
        public virtual void OnContextMenuOpening()
        {
        }
    }
}
