/*
 * Code-behind for the stage panel. It exposes the stage view model and a bitmap as dependency
 * properties, and loads the bitmap from an absolute path or URI given by the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace StageXYZ.UI;

public partial class StageXYZPanel : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(StageXYZViewModel), typeof(StageXYZPanel));
    
    public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
        nameof(Image), typeof(BitmapImage),typeof(StageXYZPanel));

    public StageXYZPanel(StageXYZViewModel viewModel, string image)
    {
        ViewModel = viewModel;
        // UriSource must be set between BeginInit and EndInit. A relative or malformed path makes
        // the Uri constructor throw, so the panel is not built.
        Image = new BitmapImage();
        Image.BeginInit();
        Image.UriSource = new Uri(image, UriKind.Absolute);
        Image.EndInit();
        // Both properties are filled before InitializeComponent, so they are already set when the
        // XAML content is created.
        InitializeComponent();
    }

    public StageXYZViewModel ViewModel
    {
        get => (StageXYZViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
    
    public BitmapImage Image
    {
        get => (BitmapImage)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
}
