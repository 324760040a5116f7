/*
 * Checks on a started filter wheel that FreezeUserSettings keeps edits apart from the settings the
 * device uses, until UnfreezeUserSettings applies them.
 */
using System.Text.Json.Nodes;
using FilterWheel;

namespace MicroscopeControl.Tests;

public class UserSettingsFreezeTests
{
    /// <summary>
    /// While frozen (an acquisition), edits go to the pending settings: moves and saves keep using
    /// the active snapshot until the unfreeze.
    /// </summary>
    [Fact]
    public void EditsWhileFrozenStayPendingUntilUnfreeze()
    {
        using var microscope = TestMicroscope.Start(typeof(FilterWheelComponent));
        var device = microscope.Get<FilterWheelComponent>().Device;
        var experimentDirectory = Path.Combine(microscope.SettingsDirectory, "Experiment");

        device.FreezeUserSettings();
        // Freezing alone creates no pending change; the first edit does.
        Assert.False(device.HasPendingChanges);
        device.FilterSettings.GetItem("GFP")!.Position = 4;
        Assert.True(device.HasPendingChanges);

        Assert.Null(device.Move("GFP").Error);
        // The move still uses GFP's frozen position 2, not the 4 just set.
        Assert.Equal(2, device.CurrentPosition);
        Assert.Null(device.SaveUserSettings(experimentDirectory));
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(experimentDirectory, "ILFW_FilterSettings.json")))!;
        // GFP is the second item after Empty, and the file written during the freeze stores its
        // frozen position 2.
        Assert.Equal(2, (int)saved["Items"]![1]!["Position"]!);

        device.UnfreezeUserSettings();
        Assert.False(device.HasPendingChanges);
        Assert.Null(device.Move("GFP").Error);
        // Once unfrozen the edit takes effect, and the same move now reaches position 4.
        Assert.Equal(4, device.CurrentPosition);
    }
}
