/*
 * Draws a photomanipulation region on the image canvas and lets the user move it by dragging. The
 * overlay listens to its view model and to the display's view transform and rebuilds only the
 * affected part: visibility, path geometry, placement transform, stroke thickness or stroke
 * colour. The geometry is built around the origin in region units and placed with a
 * translate-plus-rotate matrix, so the offsets are the region's centre. A drag moves the render
 * transform and writes the new offset back to the view model, whose change notification then
 * rebuilds the transform. A context menu entry lists the region settings and is shown only while a
 * position is defined.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ImageViewer.UI.Extensions;
using Photomanipulation.Models;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    public partial class PhotomanipulationOverlay
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(PhotomanipulationOverlayViewModel), typeof(PhotomanipulationOverlay));
        public PhotomanipulationOverlayViewModel ViewModel
        {
            get => (PhotomanipulationOverlayViewModel)GetValue(ViewModelProperty);
            private set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The field is named PathGeometryProperty, yet the property it registers is PathData,
        /// which the XAML binding refers to.
        /// </summary>
        public static readonly DependencyProperty PathGeometryProperty =
            DependencyProperty.Register(nameof(PathData), typeof(Geometry), typeof(PhotomanipulationOverlay));
        public Geometry PathData
        {
            get => (Geometry)GetValue(PathGeometryProperty);
            private set => SetValue(PathGeometryProperty, value);
        }


        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(PhotomanipulationOverlay));
        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            private set => SetValue(StrokeThicknessProperty, value);
        }

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(PhotomanipulationOverlay));
        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            private set => SetValue(StrokeProperty, value);
        }



        static readonly SolidColorBrush PhotomanActiveBrush = Brushes.Yellow;
        static readonly SolidColorBrush PhotomanInactiveBrush = Brushes.White;

        /// <summary>
        /// These are screen-pixel widths; UpdateStrokeThickness divides them by the zoom so the
        /// line keeps the same on-screen width.
        /// </summary>
        const int PathStrokeThickness = 2;
        const int OverPathStrokeThickness = 3;

        const string RegionMenuItemStyleName = "RegionMenuItemStyle";



        readonly ImageDisplayViewModel _imageDisplay;

        /// <summary>
        /// True while the pointer is over the path, which widens the stroke.
        /// </summary>
        bool _isMouseOver;

        /// <summary>
        /// The region offset and the pointer position on the canvas, both captured at mouse down,
        /// from which each drag step is measured.
        /// </summary>
        Point _dragStartOffset, _dragStartPosition;


        public PhotomanipulationOverlay(ImageDisplayViewModel imageDisplay, PhotomanipulationOverlayViewModel viewModel)
        {
            _imageDisplay = imageDisplay;
            // Zoom changes must reach this overlay so the stroke width can be rescaled.
            _imageDisplay.ViewTransform.PropertyChanged += ViewTransform_PropertyChanged;

            ViewModel = viewModel;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The view model is assigned before InitializeComponent so the XAML bindings find it;
            // the Update calls then set initial values that the change handlers keep current
            // afterward.
            InitializeComponent();

            UpdateVisibility();
            UpdatePath();
            UpdateTransform();
            UpdateStrokeThickness();
            UpdateStroke();

            // The style is looked up among this control's resources, so it must be called after
            // InitializeComponent has loaded them.
            var menuRegion = new MenuItem
            {
                Header = "Photomanipulation",
                ItemsSource = viewModel.RegionSettings,
                ItemContainerStyle = FindResource(RegionMenuItemStyleName) as Style,
                DataContext = viewModel
            };

            MenuItems = new Control[] { new Separator(), menuRegion };

            // Each menu control is bound to IsPositionDefined, so the separator and region menu
            // hide together while no position is set.
            foreach (var control in MenuItems)
                control.SetBinding(VisibilityProperty, new Binding(nameof(viewModel.IsPositionDefined)) { Source = ViewModel, Converter = new BooleanToVisibilityConverter() });
        }



        void UpdateVisibility()
        {
            // Hidden rather than Collapsed keeps the overlay in the layout while it is not drawn.
            Visibility = ViewModel.IsDefined ? Visibility.Visible : Visibility.Hidden;
        }

        void UpdatePath()
        {
            // Holds half the width, since every shape is drawn centred on the origin; height stays
            // full for the line spacing below.
            double width = ViewModel.Width / 2;
            double height = ViewModel.Height;
            double heightHalf = height / 2;
            // Each arrow is a 20-unit triangle at the middle of a region edge, pointing outward.
            var arrowLeft = Geometry.Parse($"M {-width} 0 l -20 -10 l 0 20 Z");
            var arrowRight = Geometry.Parse($"M {width} 0 l 20 -10 l 0 20 Z");
            var arrowUp = Geometry.Parse($"M 0 {-heightHalf} l -10 -20 l 20 0 Z");
            var arrowDown = Geometry.Parse($"M 0 {heightHalf} l -10 20 l 20 0 Z");

            switch (ViewModel.RegionType)
            {
                case RegionType.Point:
                    // A point is a fixed 20 by 20 square centred on the origin, not scaled by the
                    // region size.
                    PathData = Geometry.Parse($"M -10 -10 l 20 0 l 0 20 l -20 0 Z");
                    break;

                case RegionType.Line:
                    var axisGeometry = new GeometryGroup();
                    axisGeometry.Children.Add(new LineGeometry(new Point(-width, 0), new Point(width, 0)));
                    axisGeometry.Children.Add(arrowLeft);
                    axisGeometry.Children.Add(arrowRight);
                    PathData = axisGeometry;
                    break;

                case RegionType.Rectangle:
                    // One scan line per step of height, each centred in its band: Height 100 and
                    // StepSize 20 give 5 lines at offsets -40, -20, 0, 20 and 40.
                    int lineCount = (int)Math.Round(ViewModel.Height / ViewModel.StepSize);
                    var refLine = new LineGeometry(new Point(-width, 0), new Point(width, 0));
                    var rectGeometry = new GeometryGroup();
                    for (int i = 0; i < lineCount; i++)
                    {
                        double yOffset = ((i + 0.5) / lineCount) * height - heightHalf;
                        // Every line is a clone of the same full-width line shifted down, so all
                        // lines share one length.
                        var line = refLine.Clone();
                        line.Transform = new TranslateTransform(0, yOffset);
                        rectGeometry.Children.Add(line);
                    }

                    rectGeometry.Children.Add(arrowLeft);
                    rectGeometry.Children.Add(arrowRight);
                    rectGeometry.Children.Add(arrowUp);
                    rectGeometry.Children.Add(arrowDown);
                    PathData = rectGeometry;
                    break;

                case RegionType.Ellipse:
                    int ellipseLineCount = (int)Math.Round(ViewModel.Height / ViewModel.StepSize);
                    var ellipseGeometry = new GeometryGroup();
                    for (int i = 0; i < ellipseLineCount; i++)
                    {
                        double yOffset = ((i + 0.5) / ellipseLineCount) * height - heightHalf;
                        // Each line is cut to the ellipse at its height: at yOffset 40 with
                        // heightHalf 50 the factor is sqrt(1 - 0.64) = 0.6, so the line spans 0.6
                        // of the half width on each side.
                        double width2 = Math.Sqrt(1 - Math.Pow(yOffset / heightHalf, 2)) * width;
                        var line = new LineGeometry(new Point(-width2, yOffset), new Point(width2, yOffset));
                        ellipseGeometry.Children.Add(line);
                    }

                    ellipseGeometry.Children.Add(arrowLeft);
                    ellipseGeometry.Children.Add(arrowRight);
                    ellipseGeometry.Children.Add(arrowUp);
                    ellipseGeometry.Children.Add(arrowDown);
                    PathData = ellipseGeometry;
                    break;

                default:
                    // Any region type outside the four handled cases stops the update with an
                    // exception.
                    throw new InvalidEnumArgumentException($"Unexpected value for region type: '{ViewModel.RegionType}'");
            }
        }
        void UpdateTransform()
        {
            // A default WPF Matrix is the identity, so only the offsets and rotation set below
            // apply.
            Matrix matrix = default;

            matrix.OffsetX = ViewModel.OffsetX;
            matrix.OffsetY = ViewModel.OffsetY;

            // Rotating about the offset point spins the shape around its own centre; WPF takes the
            // angle in degrees.
            matrix.RotateAt(ViewModel.Rotation, matrix.OffsetX, matrix.OffsetY);
            RenderTransform = new MatrixTransform(matrix);
        }
        void UpdateStrokeThickness()
        {
            // Hovering gives 6 and otherwise 2; at zoom 2 the drawn thickness is 3 or 1.
            int refThickness = _isMouseOver ?  OverPathStrokeThickness * 2 : PathStrokeThickness;
            StrokeThickness = (double)refThickness / _imageDisplay.ViewTransform.Zoom;
        }
        void UpdateStroke()
        {
            Stroke = ViewModel.IsActive ? PhotomanActiveBrush : PhotomanInactiveBrush;
        }
        /// <summary>
        /// The new offset is the offset at mouse down plus the pointer's travel on the canvas. Only
        /// the matrix offsets are replaced, so the rotation is kept during the drag.
        /// </summary>
        void UpdateDrag(MouseEventArgs e, bool setRegion = false)
        {
            var position = e.GetPosition(GetParent());
            double offsetX = _dragStartOffset.X + (position.X - _dragStartPosition.X);
            double offsetY = _dragStartOffset.Y + (position.Y - _dragStartPosition.Y);

            var matrix = RenderTransform.Value;
            matrix.OffsetX = offsetX;
            matrix.OffsetY = offsetY;
            RenderTransform = new MatrixTransform(matrix);

            if (setRegion)
                ViewModel.SetOffset(offsetX, offsetY);
        }



        Canvas GetParent()
        {
            // Walk up the visual tree to get a Canvas
            var parent = VisualTreeHelper.GetParent(this);
            // Stops at the first Canvas ancestor; reaching the root without one throws, so drag
            // handling needs the overlay to be placed inside a Canvas.
            while (parent != null && parent is not Canvas)
                parent = VisualTreeHelper.GetParent(parent);

            if (parent is not Canvas canvas)
                throw new InvalidOperationException("Parent of type 'Canvas' not found in the visual tree.");

            return canvas;
        }



        void ViewTransform_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only zoom affects this overlay; other transform changes such as panning are ignored.
            if (e.PropertyName.Equals(nameof(_imageDisplay.ViewTransform.Zoom)))
            {
                UpdateStrokeThickness();
            }
        }

        void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each property maps to the one update it affects; names not listed cause no redraw.
            switch (e.PropertyName)
            {
                case nameof(PhotomanipulationOverlayViewModel.IsDefined):
                    UpdateVisibility();
                    break;
                case nameof(PhotomanipulationOverlayViewModel.Width):
                case nameof(PhotomanipulationOverlayViewModel.Height):
                case nameof(PhotomanipulationOverlayViewModel.StepSize):
                case nameof(PhotomanipulationOverlayViewModel.RegionType):
                    UpdatePath();
                    break;
                case nameof(PhotomanipulationOverlayViewModel.Rotation):
                case nameof(PhotomanipulationOverlayViewModel.OffsetX):
                case nameof(PhotomanipulationOverlayViewModel.OffsetY):
                    UpdateTransform();
                    break;
                case nameof(PhotomanipulationOverlayViewModel.IsActive):
                    UpdateStroke();
                    break;
            }
        }


        public override void OnContextMenuOpening()
        {
            base.OnContextMenuOpening();
            // The view model receives the pointer position where the menu opened so its commands
            // act on that spot.
            ViewModel.PrepareCommands(MousePosition);
        }


        void OnMouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseOver = true;
            UpdateStrokeThickness();
        }

        void OnMouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOver = false;
            UpdateStrokeThickness();
        }

        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the parent from also handling the click, such as by
            // panning. The handler casts its sender to Path, so it must be attached to a Path
            // element.
            e.Handled = true;
            _dragStartPosition = e.GetPosition(GetParent());
            _dragStartOffset = new Point(ViewModel.OffsetX, ViewModel.OffsetY);
            ((Path)sender).CaptureMouse();
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moves count as drag steps only while this path holds the mouse capture, that is,
            // between mouse down and button release.
            if (!((Path)sender).IsMouseCaptured) return;
            UpdateDrag(e, true);
        }

        void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The release applies the final position before freeing the capture, so the last
            // pointer move is not lost.
            if (!((Path)sender).IsMouseCaptured) return;
            e.Handled = true;
            UpdateDrag(e, true);
            ((Path)sender).ReleaseMouseCapture();
        }
    }
}
