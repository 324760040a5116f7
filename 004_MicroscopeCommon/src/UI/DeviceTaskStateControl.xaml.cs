/*
 * Provides a WPF control whose DeviceTaskState value is stored in a registered dependency
 * property, so it can be bound or styled from XAML.
 */
using MicroscopeCommon.Services.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI
{
    public partial class DeviceTaskStateControl : System.Windows.Controls.Control
    {

        public DeviceTaskStateControl()
        {
            InitializeComponent();
        }


        public DeviceTaskState DeviceTaskState
        {
            get { return (DeviceTaskState)GetValue(DeviceTaskStateProperty); }
            // The wrapper only forwards to SetValue. Bindings set the dependency property directly
            // and skip this setter, so no extra logic belongs here.
            set { SetValue(DeviceTaskStateProperty, value); }
        }

        // Using a DependencyProperty as the backing store for DeviceTaskState.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DeviceTaskStateProperty =
            DependencyProperty.Register("DeviceTaskState", typeof(DeviceTaskState), typeof(DeviceTaskStateControl));
    }
}
