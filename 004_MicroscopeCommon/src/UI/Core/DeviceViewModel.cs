using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.UI.Core;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI.Core
{
    /// <summary>
    /// Holds a copy of a device's status and task state for binding. The constructor only captures
    /// the initial values; later changes appear only after Update is called.
    /// </summary>
    public class DeviceViewModel : BaseViewModel
    {

        protected MicroscopeAppServices Services { get; }

        public DeviceViewModel(IDevice device, MicroscopeAppServices services)
        {
            _device = device;
            _deviceStatus = device.DeviceStatus;
            _deviceTaskState = device.DeviceTaskState;
            this.Services = services;
        }


        public DeviceStatus DeviceStatus
        {
            get => _deviceStatus;
            set
            {
                if(value == _deviceStatus) return;
                SetProperty(nameof(DeviceStatus), ref _deviceStatus, value);

            }
        }

        public DeviceTaskState DeviceTaskState
        {
            get => _deviceTaskState;
            set
            {
                // Compared by reference, unlike DeviceStatus: a new object with equal contents
                // still raises a change notification.
                if (ReferenceEquals(value, _deviceTaskState)) return;
                SetProperty(nameof(DeviceTaskState), ref _deviceTaskState, value);
            }
        }


        /// <summary>
        /// Overrides should call the base method, or status and task state stop refreshing. Setters
        /// raise notifications only when a value differs.
        /// </summary>
        public virtual void Update()
        {
            DeviceStatus = _device.DeviceStatus;
            DeviceTaskState = _device.DeviceTaskState;
        }

        /// <summary>
        /// Children may override this method to provide Advanced Users with 
        /// the ability to select a default value for various settings.
        /// Typical: Advanced Users might use this to pre-select default camera or objective settings.
        /// This is NOT intended to handle default configuration settings stored in files
        /// such as laser calibration data or calibration TIFF files.
        /// </summary>
        public virtual void SelectStartupSettings()
        {

        }

        private readonly IDevice _device;
        private DeviceStatus _deviceStatus;
        private DeviceTaskState _deviceTaskState;
    }
}
