/*
 * WPF user control that holds a PositionSettingsListBoxViewModel in a ViewModel dependency
 * property for XAML binding. The CLR property reads and writes that registered property.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings;

public partial class PositionSettingsControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(PositionSettingsListBoxViewModel), typeof(PositionSettingsControl));

    public PositionSettingsControl()
    {
        InitializeComponent();
    }

    public PositionSettingsListBoxViewModel ViewModel
    {
        get => (PositionSettingsListBoxViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
