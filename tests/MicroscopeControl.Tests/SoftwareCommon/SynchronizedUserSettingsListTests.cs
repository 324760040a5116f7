using IlluminationModule;
using ObjectiveBlock;
using StageXYZ;

namespace MicroscopeControl.Tests;

public class SynchronizedUserSettingsListTests
{
    /// <summary>
    /// The illumination module keeps one position alignment per stage position: it follows the
    /// stage's adds, renames and removals and keeps an alignment's values across a rename.
    /// </summary>
    [Fact]
    public void PositionAlignmentsFollowStagePositions()
    {
        using var microscope = TestMicroscope.Start(typeof(IlluminationModuleComponent), typeof(StageXYZComponent), typeof(ObjectiveBlockComponent));
        var stage = microscope.Get<StageXYZComponent>().Device;
        var alignments = microscope.Get<IlluminationModuleComponent>().Device.PositionAlignmentSettings;
        alignments.GetItem("P1")!.TranslationZ = 3.0;

        stage.AddNewPosition(1, 2, 3);
        stage.PositionSettings.GetItem("P1")!.Name = "Start";
        Assert.Equal(["Start", "Position 1"], alignments.Names);
        Assert.Equal(3.0, alignments.GetItem("Start")!.TranslationZ);

        stage.PositionSettings.RemoveItem("Start");
        Assert.Equal(["Position 1"], alignments.Names);
    }
}
