/*
 * Hosts the acquisition controller view model and a device picture as dependency properties so the
 * control's markup can bind to them. The constructor sets both before InitializeComponent, so
 * bindings have values from the start.
 */
using AcquisitionController.Services.Devices;
using AcquisitionController.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace AcquisitionController.UI;

public partial class AcquisitionControllerPanel : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(AcquisitionControllerViewModel), typeof(AcquisitionControllerPanel));

    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register(nameof(Image), typeof(BitmapImage), typeof(AcquisitionControllerPanel));
    
    public AcquisitionControllerPanel(AcquisitionControllerViewModel viewModel, string image)
    {
        ViewModel = viewModel;
        Image = new BitmapImage();
        // BeginInit and EndInit bracket the UriSource assignment so the bitmap is set up only once
        // its source is known.
        Image.BeginInit();
        // The image string must be an absolute URI; a relative path makes the Uri constructor
        // throw UriFormatException.
        Image.UriSource = new System.Uri(image, System.UriKind.Absolute);
        Image.EndInit();
        InitializeComponent();
    }

    public AcquisitionControllerViewModel ViewModel
    {
        get => (AcquisitionControllerViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public BitmapImage Image
    {
        get => (BitmapImage)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
}
