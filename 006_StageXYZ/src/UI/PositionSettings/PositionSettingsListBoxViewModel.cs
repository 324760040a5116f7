/*
 * List view model for the stored stage positions. The base class manages the list and builds each
 * item through the factory lambda, which wraps every PositionUserSettings in a
 * PositionSettingsViewModel sharing the same services and stage device. It adds a sort command
 * whose availability is refreshed in ValidateCommands.
 */
using System.Collections.Generic;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;

namespace StageXYZ.UI.PositionSettings;

public class PositionSettingsListBoxViewModel : UserSettingsListBoxViewModel<PositionUserSettings, PositionSettingsViewModel>
{
    public PositionSettingsListBoxViewModel(UserSettingsList<PositionUserSettings> modelList,
                                            StageXYZDevice stageXYZDevice,
                                            MicroscopeAppServices services,
                                            UserSettingsConversionManager conversionManager = null)
        : base(modelList, services, conversionManager, m => CreatePositionSettingsViewModel(m, services, stageXYZDevice))
    {
        SortPositionsCommand = new ViewModelCommand(SortPositions);
    }
    
    public ViewModelCommand SortPositionsCommand { get; }

    public void SortPositions()
    {
        // Orders by PositionX ascending only; Y and Z play no part. For example, X values 30, 10,
        // 20 become 10, 20, 30.
        var comparer = Comparer<PositionUserSettings>.Create((s1, s2) => s1.PositionX.CompareTo(s2.PositionX));
        Items.Sort(comparer);
    }

    protected override void ValidateCommands()
    {
        // Sorting needs at least two items, so the command is disabled for zero or one.
        if (Items.Count < 2)
            SortPositionsCommand.Disable();
        else
            SortPositionsCommand.Enable();

        base.ValidateCommands();
    }
    
    /// <summary>
    /// Static so it can be passed as a lambda in the base constructor call.
    /// </summary>
    private static PositionSettingsViewModel CreatePositionSettingsViewModel(PositionUserSettings model,
                                                                             AppServices services,
                                                                             StageXYZDevice stageXYZDevice)
    {
        return new PositionSettingsViewModel(model, services, stageXYZDevice);
    }
}
