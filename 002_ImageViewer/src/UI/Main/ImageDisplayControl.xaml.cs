/*
 * Draws one display's image and passes mouse and menu events to the extensions' overlays. The
 * constructor sets the view model before InitializeComponent, puts one overlay per extension on
 * the image canvas, subscribes to the view model and its view transform, then draws once. A new
 * Image redraws the bitmap, and a new Zoom replaces the canvas's scale. Mouse moves set every
 * overlay's MousePosition, and opening the context menu gathers the overlays' items.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.Main
{
    /// <summary>
    /// One display: the image on a canvas in image pixels, scaled by the zoom (mouse wheel) and
    /// scrolled to pan, with the extensions' overlays on top and their items in the context menu.
    /// </summary>
    public partial class ImageDisplayControl
    {
        /// <summary>
        /// Each wheel notch multiplies or divides the zoom by this factor, so two notches forward
        /// from 1 give 1.5625.
        /// </summary>
        const double ZoomStep = 1.25;

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ImageDisplayViewModel), typeof(ImageDisplayControl));
        public ImageDisplayViewModel ViewModel
        {
            get => (ImageDisplayViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        readonly List<BaseImageOverlay> _overlays;

        public ImageDisplayControl(ImageDisplayViewModel viewModel, IEnumerable<BaseImageViewerExtension> extensions)
        {
            ViewModel = viewModel;

            InitializeComponent();

            // Each extension builds its own overlay for this display, and the list is kept to
            // forward mouse positions and menu openings.
            _overlays = extensions.Select(extension => extension.GenerateOverlay(viewModel)).ToList();
            foreach (var overlay in _overlays)
                ImageCanvas.Children.Add(overlay);

            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.ViewTransform.PropertyChanged += ViewTransform_PropertyChanged;
            UpdateZoom();
            UpdateImage();
        }

        /// <summary>
        /// Maps each 16-bit pixel from the contrast range to 0..1 and multiplies the channel colour
        /// by it. Example: contrast 100..300 shows pixel 200 at half the colour.
        /// </summary>
        void UpdateImage()
        {
            byte[]? image = ViewModel.Image;
            var size = ViewModel.ViewTransform.ImageSize;
            // Nothing is drawn until both the image and its size are known, or while the buffer
            // holds fewer than two bytes per pixel; the previous bitmap then stays.
            if (image == null || size == null || image.Length < size.Value.X * size.Value.Y * 2) return;

            int width = size.Value.X, height = size.Value.Y;
            int min = ViewModel.ContrastMin;
            // Taking at least 1 keeps the divisor positive when min equals max, as for a uniform
            // image, which then shows black.
            double scale = 1.0 / System.Math.Max(1, ViewModel.ContrastMax - min);
            var color = ViewModel.Color;
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                // Pixels below min clamp to 0 (black) and those above max clamp to 1 (the full
                // colour).
                double level = System.Math.Clamp(((image[2 * i] | (image[2 * i + 1] << 8)) - min) * scale, 0, 1);
                // Bgra32 stores blue first, so the colour is written as B, G, R with opaque alpha.
                pixels[4 * i] = (byte)(color.B * level);
                pixels[4 * i + 1] = (byte)(color.G * level);
                pixels[4 * i + 2] = (byte)(color.R * level);
                pixels[4 * i + 3] = 255;
            }

            ImageElement.Source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            // The canvas takes the image's size in pixels, so canvas units are image pixels and
            // the zoom is applied on top by the layout transform.
            ImageElement.Width = ImageCanvas.Width = width;
            ImageElement.Height = ImageCanvas.Height = height;
        }

        void UpdateZoom()
        {
            double zoom = ViewModel.ViewTransform.Zoom;
            // A layout transform, unlike a render transform, changes the canvas's measured size,
            // so the layout around it sees the zoomed size.
            ImageCanvas.LayoutTransform = new ScaleTransform(zoom, zoom);
        }

        void SetMousePosition(Point? position)
        {
            foreach (var overlay in _overlays)
                overlay.MousePosition = position;
        }

        void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImageDisplayViewModel.Image))
                UpdateImage();
        }

        void ViewTransform_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewTransformViewModel.Zoom))
                UpdateZoom();
        }

        void ImageCanvas_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Positions relative to the canvas are in its own units, before its layout transform,
            // so they are image pixels at any zoom.
            SetMousePosition(e.GetPosition(ImageCanvas));
        }

        void ImageCanvas_OnMouseLeave(object sender, MouseEventArgs e)
        {
            SetMousePosition(null);
        }

        void ImageCanvas_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the event handled keeps parent elements from also acting on the wheel; a
            // positive delta zooms in.
            e.Handled = true;
            ViewModel.ViewTransform.Zoom *= e.Delta > 0 ? ZoomStep : 1 / ZoomStep;
        }

        /// <summary>
        /// The menu is rebuilt each time from the overlays' items, after each overlay has prepared
        /// them for the point under the mouse.
        /// </summary>
        void ImageCanvas_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var menu = ImageCanvas.ContextMenu;
            // Clearing removes the previous opening's item controls, so an overlay that returns
            // the same controls again can add them back.
            menu.Items.Clear();
            foreach (var overlay in _overlays)
            {
                overlay.OnContextMenuOpening();
                foreach (var item in overlay.MenuItems)
                    menu.Items.Add(item);
            }
        }
    }
}
