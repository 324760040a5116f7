/*
 * A WPF user control that holds a RangeZEditorViewModel in a dependency property, so XAML bindings
 * or code can supply the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings
{
    public partial class RangeZEditorControl : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the value defaults to null and no callback runs when the
        /// view model changes.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(RangeZEditorViewModel), typeof(RangeZEditorControl));

        public RangeZEditorControl()
        {
            InitializeComponent();
        }

        public RangeZEditorViewModel ViewModel
        {
            get => (RangeZEditorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
