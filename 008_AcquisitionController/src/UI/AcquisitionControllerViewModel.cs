/*
 * Backs the acquisition controller panel with two list boxes of user settings, one for
 * illumination and one for exposure, each bound to the matching collection on the device. Both
 * lists share static conversion managers, so every instance converts stored entries the same way.
 * Update refreshes both lists before the base update, and SelectStartupSettings points each list
 * at its first entry.
 */
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Devices;
using AcquisitionController.Services.SettingsConverters;
using IlluminationModule;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Colections;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.UserSettings.ListBox;
using System.Collections.Immutable;
using System.Linq;

namespace AcquisitionController.UI;

public class AcquisitionControllerViewModel : DeviceViewModel
{
    /// <summary>
    /// Static, so shared by every instance; illumination entries go through a single list
    /// converter.
    /// </summary>
    private static readonly UserSettingsConversionManager IlluminationSettingsConversionManager =
        new(ImmutableList.Create<IUserSettingsConverter>
        (
            new UserSettingsListConverterV2_2_0_0()
        ));

    /// <summary>
    /// Exposure entries use the same list converter followed by an exposure-specific one, in that
    /// order.
    /// </summary>
    private static readonly UserSettingsConversionManager ExposureSettingsConversionManager =
        new(ImmutableList.Create<IUserSettingsConverter>
        (
            new UserSettingsListConverterV2_2_0_0(),
            new ExposureSettingsConverterV3_0_0()
        ));

    private readonly AcquisitionControllerDevice _acquisitionControllerDevice;

    public AcquisitionControllerViewModel(
        AcquisitionControllerDevice acquisitionControllerDevice, MicroscopeAppServices services)
        : base(acquisitionControllerDevice, services)
    {
        // Kept with its concrete type so CreateIlluminationSettingsViewModel can read
        // IlluminationNames and IlluminationLabels.
        _acquisitionControllerDevice = acquisitionControllerDevice;

        // Illuminations settings
        IlluminationSettingsListBox =
            new UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel>(
                acquisitionControllerDevice.IlluminationSettings, services, IlluminationSettingsConversionManager,
                CreateIlluminationSettingsViewModel);

        // Settings
        ExposureSettingsListBox =
            new UserSettingsListBoxViewModel<ExposureUserSettings, ExposureSettingsViewModel>(
                acquisitionControllerDevice.ExposureSettings, services, ExposureSettingsConversionManager);
    }

    /// <summary>
    /// Only the illumination list is given a factory, because its item view models need the
    /// device's illumination names and labels; the exposure list is built without one.
    /// </summary>
    public UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel>
        IlluminationSettingsListBox { get; }

    public UserSettingsListBoxViewModel<ExposureUserSettings, ExposureSettingsViewModel>
        ExposureSettingsListBox { get; }

    public override void Update()
    {
        IlluminationSettingsListBox.Update();
        ExposureSettingsListBox.Update();
        base.Update();
    }

    public override void SelectStartupSettings()
    {
        // FirstOrDefault leaves the selection null when a list is empty.
        IlluminationSettingsListBox.SelectedItem = IlluminationSettingsListBox.Items.FirstOrDefault();
        ExposureSettingsListBox.SelectedItem = ExposureSettingsListBox.Items.FirstOrDefault();
    }

    private IlluminationSettingsViewModel CreateIlluminationSettingsViewModel(IlluminationUserSettings model)
    {
        // The names and labels are read from the device each time an item view model is created.
        return new IlluminationSettingsViewModel(model, Services, _acquisitionControllerDevice.IlluminationNames,
            _acquisitionControllerDevice.IlluminationLabels);
    }
}
