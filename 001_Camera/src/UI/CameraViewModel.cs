/*
 * Presents one camera device to the UI, mirroring its current settings names, AOI, sensor
 * temperature and storage options as bindable properties, and exposing commands that act on it.
 * Two list boxes manage the named camera and storage settings entries, each with its own converter
 * chain and a factory that builds the per-entry editor. Update pulls every value from the device
 * and refreshes both lists. The commands read the device's live values, not the mirrored
 * properties, so they do not depend on Update having run. SelectStartupSettings points the list
 * selections at the settings the device currently reports.
 */
using Camera.Models.Settings;
using Camera.Services.Devices;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using ImageIO.Models;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using System.Collections.Immutable;

namespace Camera.UI
{
    public class CameraViewModel : DeviceViewModel
    {
        /// <summary>
        /// Static, so one conversion manager per kind is shared by all instances; the camera and
        /// storage chains hold different converters, and each list box is given the one for its
        /// kind.
        /// </summary>
        private static readonly UserSettingsConversionManager CameraSettingsConversionManager = new(
            ImmutableList.Create<IUserSettingsConverter>(
                new UserSettingsListConverterV2_2_0_0(),
                new Camera.Services.SettingsConverters.CameraSettingsConverterV3_0_0()));
        private static readonly UserSettingsConversionManager StorageSettingsConversionManager = new(
            ImmutableList.Create<IUserSettingsConverter>(
                new UserSettingsListConverterV2_2_0_0(),
                new Camera.Services.SettingsConverters.StorageSettingsConverterV2_2_0_0(),
                new Camera.Services.SettingsConverters.StorageSettingsConverterV3_0_0()));

        /// <summary>
        /// Concrete camera device; the commands, Update and both factories read its camera-specific
        /// members.
        /// </summary>
        private readonly CameraDevice _cameraDevice;
        private string? _currentCameraSettings;
        private string? _currentStorageSettings;
        private int _aoiOffsetX;
        private int _aoiOffsetY;
        private int _aoiWidth;
        private int _aoiHeight;
        private double? _sensorTemperature;
        private string _savePath = null!;
        private ImageFormat _saveFormat;
        private CompressionMethod _saveCompression;
        private bool _saveProject;
        private bool _autosave;
        private bool _savePyramid;

        public CameraViewModel(CameraDevice device, MicroscopeAppServices services) : base(device, services)
        {
            _cameraDevice = device;
            // The factories below read _cameraDevice, which is assigned just above, so the list
            // boxes must be built after it.
            CameraSettingsListBox = new(
                _cameraDevice.CameraSettings,
                Services,
                CameraSettingsConversionManager,
                CreateCameraSettingsViewModel);
            StorageSettingsListBox = new(
                _cameraDevice.StorageSettings,
                Services,
                StorageSettingsConversionManager,
                CreateStorageSettingsViewModel);
            SetCommand = new(Set);
            OffsetXUpCommand = new(OffsetXUp);
            OffsetXDownCommand = new(OffsetXDown);
            OffsetYUpCommand = new(OffsetYUp);
            OffsetYDownCommand = new(OffsetYDown);
            SaveCameraOffsetCommand = new(SaveCameraOffset);
        }

        public UserSettingsListBoxViewModel<CameraUserSettings, CameraSettingsViewModel> CameraSettingsListBox { get; }
        public UserSettingsListBoxViewModel<StorageUserSettings, StorageSettingsViewModel> StorageSettingsListBox { get; }

        /// <summary>
        /// Each mirrored property has a private setter that returns early on an equal value, so the
        /// repeated assignments in Update only raise a change when the device value actually
        /// differs.
        /// </summary>
        public string? CurrentCameraSettings { get => _currentCameraSettings; private set { if (_currentCameraSettings == value) return; SetProperty(nameof(CurrentCameraSettings), ref _currentCameraSettings, value); } }

        public string? CurrentStorageSettings { get => _currentStorageSettings; private set { if (_currentStorageSettings == value) return; SetProperty(nameof(CurrentStorageSettings), ref _currentStorageSettings, value); } }

        public int AOIOffsetX { get => _aoiOffsetX; private set { if (_aoiOffsetX == value) return; SetProperty(nameof(AOIOffsetX), ref _aoiOffsetX, value); } }

        public int AOIOffsetY { get => _aoiOffsetY; private set { if (_aoiOffsetY == value) return; SetProperty(nameof(AOIOffsetY), ref _aoiOffsetY, value); } }

        public int AOIWidth { get => _aoiWidth; private set { if (_aoiWidth == value) return; SetProperty(nameof(AOIWidth), ref _aoiWidth, value); } }

        public int AOIHeight { get => _aoiHeight; private set { if (_aoiHeight == value) return; SetProperty(nameof(AOIHeight), ref _aoiHeight, value); } }

        public double? SensorTemperature { get => _sensorTemperature; private set { if (_sensorTemperature == value) return; SetProperty(nameof(SensorTemperature), ref _sensorTemperature, value); } }

        public string SavePath { get => _savePath; private set { if (_savePath == value) return; SetProperty(nameof(SavePath), ref _savePath, value); } }

        public ImageFormat SaveFormat { get => _saveFormat; private set { if (_saveFormat == value) return; SetProperty(nameof(SaveFormat), ref _saveFormat, value); } }

        public CompressionMethod SaveCompression { get => _saveCompression; private set { if (_saveCompression == value) return; SetProperty(nameof(SaveCompression), ref _saveCompression, value); } }

        public bool SaveProject { get => _saveProject; private set { if (_saveProject == value) return; SetProperty(nameof(SaveProject), ref _saveProject, value); } }

        public bool Autosave { get => _autosave; private set { if (_autosave == value) return; SetProperty(nameof(Autosave), ref _autosave, value); } }

        public bool SavePyramid { get => _savePyramid; private set { if (_savePyramid == value) return; SetProperty(nameof(SavePyramid), ref _savePyramid, value); } }

        public ViewModelCommand SetCommand { get; }
        public ViewModelCommand OffsetXUpCommand { get; }
        public ViewModelCommand OffsetXDownCommand { get; }
        public ViewModelCommand OffsetYUpCommand { get; }
        public ViewModelCommand OffsetYDownCommand { get; }

        public ViewModelCommand SaveCameraOffsetCommand { get; }

        #region Commands

        public void Set()
        {
            // A camera entry and a storage entry must both be selected, or an error is shown and
            // the device is not called; the device receives the entries' names only.
            if (CameraSettingsListBox.SelectedItem == null || StorageSettingsListBox.SelectedItem == null)
            {
                Services.PromptService.ShowError("Set: Camera and storage settings have to be selected.");
            }
            else
            {
                _cameraDevice.Set(CameraSettingsListBox.SelectedItem.Name, StorageSettingsListBox.SelectedItem.Name);
            }
        }

        public void OffsetXUp()
        {
            // Offsets move in steps of 1 within -300..300, computed from the device's current
            // value; at 300 the new value 301 fails the check and nothing is sent. The other axis
            // is passed through unchanged.
            int newOffset = _cameraDevice.AOIOffsetX + 1;
            if (newOffset <= 300)
                _cameraDevice.OffsetSet(newOffset, _cameraDevice.AOIOffsetY);
        }

        public void OffsetXDown()
        {
            int newOffset = _cameraDevice.AOIOffsetX - 1;
            // Lower bound: at -300 the step gives -301 and the call is skipped.
            if (newOffset >= -300)
                _cameraDevice.OffsetSet(newOffset, _cameraDevice.AOIOffsetY);
        }

        public void OffsetYUp()
        {
            int newOffset = _cameraDevice.AOIOffsetY + 1;
            // Same limits for Y, with the X offset passed through unchanged.
            if (newOffset <= 300)
                _cameraDevice.OffsetSet(_cameraDevice.AOIOffsetX, newOffset);
        }

        public void OffsetYDown()
        {
            int newOffset = _cameraDevice.AOIOffsetY - 1;
            if (newOffset >= -300)
                _cameraDevice.OffsetSet(_cameraDevice.AOIOffsetX, newOffset);
        }

        public void SaveCameraOffset()
        {
            // A non-null result is the device's error text, shown after a fixed prefix; null means
            // the offset was saved.
            string? result = _cameraDevice.SaveCameraOffset();
            if (result != null)
                Services.PromptService.ShowError("Could not save camera offset. " + result);
            else
                Services.PromptService.ShowInfo("Camera offset saved.");
        }

        #endregion

        /// <summary>
        /// Copies every device value into the mirrored properties, then refreshes both list boxes
        /// before the base update.
        /// </summary>
        public override void Update()
        {
            CurrentCameraSettings = _cameraDevice.CurrentCameraSettings;
            CurrentStorageSettings = _cameraDevice.CurrentStorageSettings;
            AOIOffsetX = _cameraDevice.AOIOffsetX;
            AOIOffsetY = _cameraDevice.AOIOffsetY;
            AOIWidth = _cameraDevice.AOIWidth;
            AOIHeight = _cameraDevice.AOIHeight;
            SensorTemperature = _cameraDevice.SensorTemperature;
            SavePath = _cameraDevice.StoragePath;
            SaveFormat = _cameraDevice.StorageFormat;
            SaveCompression = _cameraDevice.StorageCompression;
            SaveProject = _cameraDevice.StorageProject;
            Autosave = _cameraDevice.StorageAutosave;
            SavePyramid = _cameraDevice.StorageSavePyramid;
            CameraSettingsListBox.Update();
            StorageSettingsListBox.Update();

            base.Update();
        }

        public override void SelectStartupSettings()
        {
            // A null current name on the device leaves that list's selection as it is; otherwise
            // the item is looked up by name with GetItem.
            if (_cameraDevice.CurrentCameraSettings != null)
                CameraSettingsListBox.SelectedItem = CameraSettingsListBox.Items.GetItem(_cameraDevice.CurrentCameraSettings);
            if (_cameraDevice.CurrentStorageSettings != null)
                StorageSettingsListBox.SelectedItem = StorageSettingsListBox.Items.GetItem(_cameraDevice.CurrentStorageSettings);
        }

        #region Implementation

        private CameraSettingsViewModel CreateCameraSettingsViewModel(CameraUserSettings model)
        {
            // Passing the device's sensor size means each entry's AOI edits are validated against
            // the real sensor.
            return new CameraSettingsViewModel(model, Services, _cameraDevice.SensorWidth, _cameraDevice.SensorHeight);
        }

        private StorageSettingsViewModel CreateStorageSettingsViewModel(StorageUserSettings model)
        {
            // The storage editor receives the whole device rather than selected values.
            return new StorageSettingsViewModel(model, Services, _cameraDevice);
        }

        #endregion
    }
}
