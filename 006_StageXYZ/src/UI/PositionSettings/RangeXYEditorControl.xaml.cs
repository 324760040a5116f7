/*
 * WPF user control that holds a RangeXYEditorViewModel in a ViewModel dependency property for XAML
 * binding. The CLR property reads and writes that registered property.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings;

public partial class RangeXYEditorControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(RangeXYEditorViewModel), typeof(RangeXYEditorControl));

    public RangeXYEditorControl()
    {
        InitializeComponent();
    }

    public RangeXYEditorViewModel ViewModel
    {
        get => (RangeXYEditorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
