/*
 * Drives the ILUM1 illumination module through JSON script commands, with the stage, objective
 * block and command server components also running. The tests set illumination presets, position
 * alignments, objective block alignments and branch base offsets, and read each one back with its
 * get command. Names that do not exist and duplicate branches return error messages in the
 * response.
 */
using IlluminationModule;
using JsonCommandServer;
using ObjectiveBlock;
using StageXYZ;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class IlluminationModuleTests
{
    private static TestMicroscope StartMicroscope() => TestMicroscope.Start(typeof(IlluminationModuleComponent),
        typeof(StageXYZComponent), typeof(ObjectiveBlockComponent), typeof(JsonCommandServerComponent));

    /// <summary>
    /// The failure message shows the server's ErrorMessage.
    /// </summary>
    private static void AssertSuccess(System.Text.Json.Nodes.JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    [Fact]
    public void ScriptEditsAndAppliesIlluminationPreset()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        // The sample settings hold one preset, "Default".
        Assert.Equal(["Default"], client.Send("ILUM1", "GetIlluminationList")["Names"]!.AsArray().Select(n => (string?)n));
        // Start applies the preset named in the device user settings.
        Assert.Equal("Default", (string?)client.Send("ILUM1", "CurrentIlluminationGet")["Name"]);

        // SetDevice true also applies the edited preset, so the current illumination shows the new
        // values.
        AssertSuccess(client.Send("ILUM1", "IlluminationSet", new { Name = "Default", TranslationX = 2.0, RotationZ = 1.0, SetDevice = true }));
        var preset = client.Send("ILUM1", "IlluminationGet", new { Name = "Default" });
        Assert.Equal(2.0, preset["TranslationX"]!.GetValue<double>());
        Assert.Equal(1.0, preset["RotationZ"]!.GetValue<double>());
        var current = client.Send("ILUM1", "CurrentIlluminationGet");
        Assert.Equal(2.0, current["TranslationX"]!.GetValue<double>());
        Assert.Equal(1.0, current["RotationZ"]!.GetValue<double>());

        Assert.Equal("Illumination settings 'Nope' does not exist.", (string?)client.Send("ILUM1", "IlluminationGet", new { Name = "Nope" })["ErrorMessage"]);
        Assert.Equal("Illumination settings 'Nope' does not exist.", (string?)client.Send("ILUM1", "IlluminationSet", new { Name = "Nope" })["ErrorMessage"]);
    }

    [Fact]
    public void ScriptAlignsPositionsObjectiveBlockAndBaseOffsets()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        // Enable is stored with the position alignment and read back below.
        AssertSuccess(client.Send("ILUM1", "PositionAlignmentSet", new { Name = "P1", TranslationZ = 3.0, Enable = true }));
        var position = client.Send("ILUM1", "PositionAlignmentGet", new { Name = "P1" });
        Assert.Equal(3.0, position["TranslationZ"]!.GetValue<double>());
        Assert.True(position["Enable"]!.GetValue<bool>());
        Assert.Equal("Position alignment settings 'Nope' does not exist.", (string?)client.Send("ILUM1", "PositionAlignmentGet", new { Name = "Nope" })["ErrorMessage"]);

        // Objective offsets are kept per immersion medium; updating moves the preset's values into them.
        AssertSuccess(client.Send("ILUM1", "SetObjectiveBlockAlignment", new { Name = "Default", TranslationX = 1.5 }));
        AssertSuccess(client.Send("ILUM1", "IlluminationSet", new { Name = "Default", TranslationX = 2.0 }));
        AssertSuccess(client.Send("ILUM1", "UpdateObjectiveBlockAlignment", new { IlluminationName = "Default" }));
        var alignment = client.Send("ILUM1", "GetObjectiveBlockAlignment", new { Name = "Default" });
        Assert.Equal("Water", (string?)alignment["ImmersionMedium"]);
        // Updating adds the preset's 2.0 to the stored 1.5, giving 3.5, and sets the preset's
        // TranslationX to 0.
        Assert.Equal(3.5, alignment["TranslationX"]!.GetValue<double>());
        Assert.Equal(0.0, client.Send("ILUM1", "IlluminationGet", new { Name = "Default" })["TranslationX"]!.GetValue<double>());

        var offsets = new[] { new { Branch = 1, Scanner1Offset = 0.5, Scanner2Offset = -0.5, Scanner3Offset = 0.0, Scanner4Offset = 1.0 } };
        // Each entry gives the four scanner offsets for one branch.
        AssertSuccess(client.Send("ILUM1", "OffsetsBaseSet", new { OffsetsBase = offsets }));
        Assert.Equal(-0.5, client.Send("ILUM1", "OffsetBaseGet")["OffsetsBase"]![0]!["Scanner2Offset"]!.GetValue<double>());
        // Two entries for the same branch are rejected.
        Assert.Equal("Base offset for branch 1 defined more than once.",
            (string?)client.Send("ILUM1", "OffsetsBaseSet", new { OffsetsBase = new[] { offsets[0], offsets[0] } })["ErrorMessage"]);
    }
}
