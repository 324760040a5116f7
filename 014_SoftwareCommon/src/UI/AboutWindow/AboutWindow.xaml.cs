/*
 * Dialog that shows a software name and version; the property setters write straight into the text
 * blocks, and the OK button closes the window.
 */
using System.Windows;

namespace SoftwareCommon.UI.AboutWindow;

/// <summary>
/// Shows the software's name and version.
/// </summary>
public partial class AboutWindow : Window
{
    private Version? _softwareVersion;

    public AboutWindow()
    {
        InitializeComponent();
    }

    public string SoftwareName
    {
        get => SoftwareNameTextBlock.Text;
        set => SoftwareNameTextBlock.Text = value;
    }

    public Version? SoftwareVersion
    {
        get => _softwareVersion;
        set
        {
            _softwareVersion = value;
            // A null version still shows the prefix, because interpolating null gives an empty
            // string, so the text reads "Version ".
            SoftwareVersionTextBlock.Text = $"Version {value}";
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
