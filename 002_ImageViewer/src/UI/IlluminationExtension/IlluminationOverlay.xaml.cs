/*
 * Overlay that presents the two illumination angles over an image display and adds a context-menu
 * submenu to toggle them. The constructor subscribes to display and view-transform change events
 * and copies both angles from the extension view model. It then syncs display eligibility, the
 * centering transform and the stroke thickness before building the menu. CanDisplay follows the
 * display mode and drives menu visibility through bindings. Separate toggles exist only when the
 * angles differ, and the combined item's check state is recomputed whenever either visibility flag
 * changes.
 */
using ImageViewer.Models.Core;
using ImageViewer.UI.Extensions;
using ImageViewer.UI.Main;
using SoftwareCommon.Resources.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ImageViewer.UI.IlluminationExtension;

public partial class IlluminationOverlay : BaseImageOverlay
{
    /// <summary>
    /// Defaults to true, but the constructor overwrites it from the display mode straight away.
    /// </summary>
    public static readonly DependencyProperty CanDisplayProperty =
        DependencyProperty.Register(
            nameof(CanDisplay),
            typeof(bool),
            typeof(IlluminationOverlay),
            new PropertyMetadata(
                true));

    public bool CanDisplay
    {
        get => (bool)GetValue(CanDisplayProperty);
        private set => SetValue(CanDisplayProperty, value);
    }

    /// <summary>
    /// Has no default metadata, so it is 0 until the constructor calls UpdateStrokeThickness.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness),
        typeof(double),
        typeof(IlluminationOverlay));

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        private set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>
    /// Both visibility properties share one callback, so the combined menu item reacts to either
    /// flag; both default to false.
    /// </summary>
    public static readonly DependencyProperty IsIllumination1VisibleProperty =
        DependencyProperty.Register(
            nameof(IsIllumination1Visible),
            typeof(bool),
            typeof(IlluminationOverlay),
            new PropertyMetadata(IlluminationVisibilityPropertyChangedCallback));

    public bool IsIllumination1Visible
    {
        get => (bool)GetValue(IsIllumination1VisibleProperty);
        set => SetValue(IsIllumination1VisibleProperty, value);
    }

    public static readonly DependencyProperty IsIllumination2VisibleProperty =
        DependencyProperty.Register(
            nameof(IsIllumination2Visible),
            typeof(bool),
            typeof(IlluminationOverlay),
            new PropertyMetadata(IlluminationVisibilityPropertyChangedCallback));

    public bool IsIllumination2Visible
    {
        get => (bool)GetValue(IsIllumination2VisibleProperty);
        set => SetValue(IsIllumination2VisibleProperty, value);
    }

    /// <summary>
    /// Target stroke width before zoom; UpdateStrokeThickness divides it by the zoom, so zoom 4
    /// gives 2 / 4 = 0.5.
    /// </summary>
    private const int PathStrokeThickness = 2;
    private readonly ImageDisplayViewModel _imageDisplay;
    private readonly MenuItem _illuminationMenuItem;
    private readonly MenuItem _illumination1And2MenuItem;

    public IlluminationOverlay(ImageDisplayViewModel imageDisplay, IlluminationExtensionViewModel extensionViewModel)
    {
        _imageDisplay = imageDisplay;
        // These handlers keep CanDisplay, the transform and the stroke thickness in step with
        // later changes; the ! only silences the nullable mismatch on the sender parameter.
        _imageDisplay.PropertyChanged += ImageDisplayOnPropertyChanged!;
        _imageDisplay.ViewTransform.PropertyChanged += ViewTransformOnPropertyChanged!;

        Illumination1Angle = extensionViewModel.Illumination1Angle;
        Illumination2Angle = extensionViewModel.Illumination2Angle;

        InitializeComponent();
        // Initial sync is needed because the change handlers fire only on later property changes.
        UpdateCanDisplay();
        UpdateTransform();
        UpdateStrokeThickness();
        Separator menuSeparatorItem = new();

        _illuminationMenuItem = new MenuItem() { Header = "Illumination" };
        // The submenu and its separator are hidden whenever CanDisplay is false, that is, outside
        // Image display mode.
        _illuminationMenuItem.SetBinding(VisibilityProperty, new Binding("CanDisplay")
        {
            Source = this, Converter = new TrueToVisibleConverter()
        });
        menuSeparatorItem.SetBinding(VisibilityProperty, new Binding("CanDisplay")
        {
            Source = this, Converter = new TrueToVisibleConverter()
        });

        // This item has no IsChecked binding; IlluminationVisibilityPropertyChangedCallback sets
        // its check state instead.
        _illumination1And2MenuItem = new MenuItem() { Header = "Overlay illumination 1 and 2" };
        _illumination1And2MenuItem.Click += Illumination1And2MenuItemOnClick!;

        _illuminationMenuItem.Items.Add(_illumination1And2MenuItem);

        // This is an exact double comparison. When the angles are equal, only the combined item is
        // offered.
        if (Illumination1Angle != Illumination2Angle)
        {
            var illumination1ExtensionMenuItem = new MenuItem() { Header = "Overlay illumination 1" };
            // The click flips the flag; the IsChecked binding below then shows the new state.
            illumination1ExtensionMenuItem.Click += (s, e) =>
            {
                IsIllumination1Visible = !IsIllumination1Visible;
            };
            illumination1ExtensionMenuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsIllumination1Visible")
            {
                Source = this
            });
            _illuminationMenuItem.Items.Add(illumination1ExtensionMenuItem);

            var illumination2ExtensionMenuItem = new MenuItem() { Header = "Overlay illumination 2" };
            illumination2ExtensionMenuItem.Click += (s, e) =>
            {
                IsIllumination2Visible = !IsIllumination2Visible;
            };
            illumination2ExtensionMenuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsIllumination2Visible")
            {
                Source = this
            });
            _illuminationMenuItem.Items.Add(illumination2ExtensionMenuItem);
        }

        // The separator is listed before the submenu, so it appears above it in the context menu.
        MenuItems = new Control[] { menuSeparatorItem, _illuminationMenuItem };
    }

    public double Illumination1Angle
    {
        get { return (double)GetValue(Illumination1AngleProperty); }
        set { SetValue(Illumination1AngleProperty, value); }
    }

    public static readonly DependencyProperty Illumination1AngleProperty =
        DependencyProperty.Register(nameof(Illumination1Angle), typeof(double), typeof(IlluminationOverlay));

    public double Illumination2Angle
    {
        get { return (double)GetValue(Illumination2AngleProperty); }
        set { SetValue(Illumination2AngleProperty, value); }
    }

    public static readonly DependencyProperty Illumination2AngleProperty =
        DependencyProperty.Register(nameof(Illumination2Angle), typeof(double), typeof(IlluminationOverlay));

    private void UpdateCanDisplay()
    {
        // True only in Image display mode; every other mode hides the menu items through the
        // bindings.
        CanDisplay = _imageDisplay.DisplayMode == DisplayModes.Image;
    }

    private void UpdateTransform()
    {
        // With no image size yet, the current RenderTransform is kept until the ImageSize change
        // event arrives.
        if (_imageDisplay.ViewTransform.ImageSize == null)
        {
            return;
        }

        // Moves the overlay origin to the image centre; for example, a 1024 by 768 image gives an
        // offset of (512, 384).
        var matrix = new Matrix
        {
            OffsetX = _imageDisplay.ViewTransform.ImageSize.Value.X / 2.0,
            OffsetY = _imageDisplay.ViewTransform.ImageSize.Value.Y / 2.0
        }; // Offset to center
        RenderTransform = new MatrixTransform(matrix);
    }

    private void UpdateStrokeThickness()
    {
        StrokeThickness = PathStrokeThickness / _imageDisplay.ViewTransform.Zoom;
    }

    private void ImageDisplayOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageDisplayViewModel.DisplayMode))
        {
            UpdateCanDisplay();
        }
    }

    /// <summary>
    /// Only zoom and image size changes matter here; any other property name is ignored.
    /// </summary>
    private void ViewTransformOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewTransformViewModel.Zoom):
                {
                    UpdateStrokeThickness();
                    break;
                }

            case nameof(ViewTransformViewModel.ImageSize):
                {
                    UpdateTransform();
                    break;
                }
        }
    }

    private static void IlluminationVisibilityPropertyChangedCallback(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not IlluminationOverlay box)
        {
            return;
        }

        // Guards against the callback running before the constructor has created the combined
        // item.
        if (box._illumination1And2MenuItem != null)
        {
            // Checked only when both are visible; turning on illumination 1 while 2 is off leaves
            // it unchecked.
            box._illumination1And2MenuItem.IsChecked = box.IsIllumination1Visible && box.IsIllumination2Visible;
        }
    }

    private void Illumination1And2MenuItemOnClick(object sender, RoutedEventArgs e)
    {
        // IsCheckable is not set, so IsChecked still shows the state before the click. If both
        // were visible, both are turned off; otherwise, including when only one was visible, both
        // are turned on.
        if (_illumination1And2MenuItem.IsChecked)
        {
            IsIllumination1Visible = false;
            IsIllumination2Visible = false;
        }
        else
        {
            IsIllumination1Visible = true;
            IsIllumination2Visible = true;
        }
    }

    public override void OnContextMenuOpening()
    {
        base.OnContextMenuOpening();

        // The submenu is disabled when there is no mouse position over the image.
        _illuminationMenuItem.IsEnabled = MousePosition != null;
    }
}
