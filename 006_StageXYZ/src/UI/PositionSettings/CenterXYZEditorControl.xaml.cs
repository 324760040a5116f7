/*
 * WPF user control that holds a CenterXYZEditorViewModel in a ViewModel dependency property, so
 * XAML can bind to it. The CLR property reads and writes that registered property.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings;

public partial class CenterXYZEditorControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(CenterXYZEditorViewModel), typeof(CenterXYZEditorControl));

    public CenterXYZEditorControl()
    {
        InitializeComponent();
    }

    public CenterXYZEditorViewModel ViewModel
    {
        get => (CenterXYZEditorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
