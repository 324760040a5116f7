/*
 * Panel for the photomanipulation tab that binds to the component's view model and shows an image
 * loaded from the path the component gives.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;




namespace Photomanipulation.UI;

public partial class PhotomanipulationPanel : UserControl
{
    #region Dependency properties

    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(PhotomanipulationViewModel), typeof(PhotomanipulationPanel));
    public PhotomanipulationViewModel ViewModel
    {
        get => (PhotomanipulationViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register(nameof(Image), typeof(BitmapImage), typeof(PhotomanipulationPanel));
    public BitmapImage Image
    {
        get => (BitmapImage)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    #endregion
    #region Constructors

    /// <summary>
    /// The path must be an absolute URI string, or the Uri constructor throws. Both properties are
    /// set before InitializeComponent, so bindings in the markup find them when it loads.
    /// </summary>
    public PhotomanipulationPanel(PhotomanipulationViewModel viewModel, string image)
    {
        ViewModel = viewModel;

        Image = new BitmapImage();
        Image.BeginInit();
        Image.UriSource = new Uri(image, UriKind.Absolute);
        Image.EndInit();

        InitializeComponent();
    }

    #endregion
}
