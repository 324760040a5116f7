/*
 * Sends JSON commands to the OBJ component to check the objective block's reported immersion data
 * and the rule of one shading correction factor set per view. It then confirms on the component
 * object, and in the file written when the component is disposed, that an accepted set is kept.
 */
using JsonCommandServer;
using ObjectiveBlock;
using StageXYZ;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class ObjectiveBlockTests
{
    [Fact]
    public void ScriptReadsObjectiveInfoAndSetsShading()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent), typeof(ObjectiveBlockComponent), typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();

        var info = client.Send("OBJ", "GetObjectiveBlockInfo");
        Assert.True(info["Success"]!.GetValue<bool>(), (string?)info["ErrorMessage"]);
        Assert.Equal("Water", (string?)info["ImmersionMedium"]);
        // 1.333 is the refractive index reported for the Water medium of the sample objective.
        Assert.Equal(1.333, info["RefractiveIndex"]!.GetValue<double>());
        Assert.Equal("View1", (string?)info["Views"]);

        // One view: exactly one factor set is accepted.
        var wrongCount = client.Send("OBJ", "SetShading", new { ShadingCorrectionFactors = Array.Empty<object>() });
        // An empty array gives a count of 0 against the one view, and the message quotes both
        // numbers.
        Assert.Equal("The number of shading correction factors (0) does not match the number of views (1).", (string?)wrongCount["ErrorMessage"]);
        var set = client.Send("OBJ", "SetShading", new { ShadingCorrectionFactors = new[] { new { A = 0.5, B = 0.0, C = 0.0, D = 0.0, E = 0.0, F = 0.0 } } });
        Assert.True(set["Success"]!.GetValue<bool>(), (string?)set["ErrorMessage"]);
        var objectiveBlock = microscope.Get<ObjectiveBlockComponent>();
        // The component object holds the accepted factors as sent, so A of the first set equals
        // 0.5.
        Assert.Equal(0.5, objectiveBlock.ShadingCorrectionFactors![0].A);

        // The media are saved where they were loaded from: the user's folder of the objective.
        objectiveBlock.Dispose();
        // The file is read after the component is disposed; the test expects the immersion medium
        // settings, shading factors included, to have been written to this objective's user folder
        // by then.
        string saved = File.ReadAllText(Path.Combine(microscope.SettingsDirectory, "User", "Default", "Objective", "Water immersion 25X", "OBJ_ImmersionMediumSettings.json"));
        Assert.Contains("ShadingCorrectionFactors", saved);
    }
}
