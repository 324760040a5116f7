using System.IO;
using System.Windows;

namespace SoftwareCommon.UI.EULAPopup;

/// <summary>
/// Shows the End User License Agreement (EULA.txt beside the program) until the user accepts or
/// declines it. Closing the window any other way declines it.
/// </summary>
public partial class EULAPopup : Window
{
    private static readonly string EULAFile = Path.Combine(AppContext.BaseDirectory, "EULA.txt");

    public EULAPopup()
    {
        InitializeComponent();
        if (File.Exists(EULAFile))
            EULATextBox.Text = File.ReadAllText(EULAFile);
    }

    public bool HasAccepted { get; private set; }

    public bool DoNotShowAgain => DoNotShowAgainCheckBox.IsChecked == true;

    private void AcceptButton_OnClick(object sender, RoutedEventArgs e)
    {
        HasAccepted = true;
        Close();
    }

    private void DeclineButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
