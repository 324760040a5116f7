/*
 * Starts a test microscope with no extra components and works directly with its settings manager
 * and a FilterWheelDevice named ILFW. One test edits the filter list and the component label
 * through load/save pairs, then checks that a fresh load and a second device initialization see
 * the changes. The theory deletes one required property from each of three sample files and
 * expects Initialize to name both the file and the property in its error.
 */
using System.Text.Json.Nodes;
using FilterWheel.Models;
using FilterWheel.Services.Devices;
using SoftwareCommon.Models.Settings.UserSettings;

namespace MicroscopeControl.Tests;

/// <summary>
/// FileMicroscopeSettingsManager over the sample settings, through a filter wheel device on the
/// Software driver: component, driver and user settings loaded from their files, saved back.
/// </summary>
public class FileMicroscopeSettingsManagerTests
{
    [Fact]
    public void DeviceSettingsLoadAndSaveBack()
    {
        using var microscope = TestMicroscope.Start();
        var manager = microscope.Services.SettingsManager;
        using var device = new FilterWheelDevice();

        // Initialize returns an error string, so null means the device loaded its component,
        // driver and user settings without complaint.
        Assert.Null(device.Initialize("ILFW", microscope.Services));
        Assert.Null(manager.GetDriverType("ILFW", out string driverType));
        Assert.Equal("SoftwareFilterWheel", driverType);

        // A new filter and a new label, saved where the next start reads them.
        var filters = new UserSettingsList<FilterUserSettings>("Filter");
        // The list is loaded first so the save below writes the existing filters plus the new one,
        // not the new one alone.
        Assert.Null(manager.LoadUserSettingsList("ILFW", "FilterSettings", filters));
        // AddNewItem returns the created item, so its Position can be set before saving.
        filters.AddNewItem("DAPI").Position = 3;
        Assert.Null(manager.SaveUserSettingsList("ILFW", "FilterSettings", filters));
        Assert.Null(manager.LoadComponentSettings("ILFW", out FilterWheelComponentSettings settings));
        // The with expression saves a copy of the loaded settings with only ComponentLabel
        // changed.
        Assert.Null(manager.SaveComponentSettings("ILFW", settings with { ComponentLabel = "Wheel" }));

        var reloaded = new UserSettingsList<FilterUserSettings>("Filter");
        Assert.Null(manager.LoadUserSettingsList("ILFW", "FilterSettings", reloaded));
        // The new filter is appended after the two filters that were already in the sample file.
        Assert.Equal(new[] { "Empty", "GFP", "DAPI" }, reloaded.Names);
        Assert.Equal(3, reloaded.GetItem("DAPI")!.Position);
        Assert.Null(manager.GetComponentBasicInfo("ILFW", out string type, out string label));
        Assert.Equal(("FilterWheel", "Wheel"), (type, label));
        using var restarted = new FilterWheelDevice();
        // A second device reading the rewritten files must still initialize without error.
        Assert.Null(restarted.Initialize("ILFW", microscope.Services));
    }

    [Theory]
    [InlineData("Microscope/Default/ILFW_Component.json", "PanelLocation")]
    [InlineData("Drivers/Software/ILFW_Driver.json", "FilterCount")]
    [InlineData("User/Default/ILFW_DeviceSettings.json", "FilterSettings")]
    public void MissingRequiredPropertyIsAnError(string file, string property)
    {
        using var microscope = TestMicroscope.Start();
        string path = Path.Combine(microscope.SettingsDirectory, file);
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Removing the property from the parsed object and writing it back leaves the rest of the
        // file valid JSON.
        json.Remove(property);
        File.WriteAllText(path, json.ToJsonString());
        using var device = new FilterWheelDevice();

        string? error = device.Initialize("ILFW", microscope.Services);

        // Only the file name part is checked, for example ILFW_Component.json, since the error
        // need not show the full path.
        Assert.Contains(Path.GetFileName(file), error);
        Assert.Contains(property, error);
    }
}
