/*
 * Panel that shows the objective block view model next to an image loaded from a path given at
 * construction. Both the view model and the image are dependency properties so the XAML can bind
 * to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObjectiveBlock.UI;

public partial class ObjectiveBlockPanel : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(ObjectiveBlockViewModel), typeof(ObjectiveBlockPanel));

    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register(nameof(Image), typeof(BitmapImage), typeof(ObjectiveBlockPanel));
    
    public ObjectiveBlockPanel(ObjectiveBlockViewModel viewModel, string image)
    {
        ViewModel = viewModel;
        // BitmapImage properties such as UriSource are set between BeginInit and EndInit. The
        // image argument must be an absolute URI string, or the Uri constructor throws
        // UriFormatException.
        Image = new BitmapImage();
        Image.BeginInit();
        Image.UriSource = new Uri(image, UriKind.Absolute);
        Image.EndInit();
        InitializeComponent();
    }

    public ObjectiveBlockViewModel ViewModel
    {
        get => (ObjectiveBlockViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public BitmapImage Image
    {
        get => (BitmapImage) GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
}
