/*
 * Code-behind for the illumination module panel. It exposes the view model and a bitmap, loaded
 * from a path given as an absolute URI, as dependency properties the markup can bind to. A button
 * switches between the position alignment and light sheet sub-panels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace IlluminationModule.UI
{
    public partial class IlluminationModulePanel : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register
        (
            nameof(ViewModel), typeof(IlluminationModuleViewModel), typeof(IlluminationModulePanel)
        );

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register
        (
            nameof(Image), typeof(BitmapImage), typeof(IlluminationModulePanel)
        );

        /// <summary>
        /// Both properties are set before InitializeComponent, so they already hold values when the
        /// markup loads.
        /// </summary>
        public IlluminationModulePanel(IlluminationModuleViewModel viewModel, string image)
        {
            ViewModel = viewModel;

            Image = new BitmapImage();
            // UriSource must be set between BeginInit and EndInit. The bitmap starts loading at
            // EndInit.
            Image.BeginInit();
            // A relative or malformed string makes the Uri constructor throw, so the panel can't
            // be created.
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();

            InitializeComponent();
        }

        public IlluminationModuleViewModel ViewModel
        {
            get => (IlluminationModuleViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public BitmapImage Image
        {
            get => (BitmapImage) GetValue(ImageProperty);

            set => SetValue(ImageProperty, value);
        }

        /// <summary>
        /// Leaves exactly one sub-panel visible. If the position alignment panel is not currently
        /// visible, including when both are collapsed, it becomes the visible one.
        /// </summary>
        private void SwitchPanelsButtonOnClick(object sender, RoutedEventArgs e)
        {
            if (PositionAlignmentSettingsPanel.Visibility == Visibility.Visible)
            {
                PositionAlignmentSettingsPanel.Visibility = Visibility.Collapsed;
                LightSheetSettingsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                LightSheetSettingsPanel.Visibility = Visibility.Collapsed;
                PositionAlignmentSettingsPanel.Visibility = Visibility.Visible;
            }
        }
    }
}
