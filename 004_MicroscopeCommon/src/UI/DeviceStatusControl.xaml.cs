using MicroscopeCommon.Services.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI
{
    public partial class DeviceStatusControl : System.Windows.Controls.Control
    {

        /// <summary>
        /// The XAML defines no content, so what this control shows comes entirely from the template
        /// applied to it.
        /// </summary>
        public DeviceStatusControl()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Registered with no metadata, so it holds the type's default until set or bound.
        /// </summary>
        public DeviceStatus DeviceStatus
        {
            get { return (DeviceStatus)GetValue(DeviceStatusProperty); }
            set { SetValue(DeviceStatusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for DeviceStatus.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DeviceStatusProperty =
            DependencyProperty.Register("DeviceStatus", typeof(DeviceStatus), typeof(DeviceStatusControl));

    }
}
