/*
 * Covers the stage component through JSON script commands (moves, coordinate reads, position and
 * z-stack editing) and directly through its device and view model (plane stepping, marking a Z
 * range), plus the tile count and overlap helpers. Coordinates asks the server for the current X,
 * Y and Z and fails the test on an unsuccessful reply. The worked Z values follow from P1's centre
 * at the origin and Z1's 10 planes of 1 µm.
 */
using System.Text.Json.Nodes;
using JsonCommandServer;
using SoftwareCommon.Models.Math;
using StageXYZ;
using StageXYZ.Utilities;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class StageXYZTests
{
    private static TestMicroscope StartMicroscope() => TestMicroscope.Start(typeof(StageXYZComponent), typeof(JsonCommandServerComponent));

    private static void AssertSuccess(JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    /// <summary>
    /// The reply holds the coordinates as a JSON array, returned here as X, Y and Z.
    /// </summary>
    private static double[] Coordinates(JsonTestClient client)
    {
        var response = client.Send("STAGE", "GetCoordinates");
        AssertSuccess(response);
        return response["Coordinates"]!.AsArray().Select(c => c!.GetValue<double>()).ToArray();
    }

    [Fact]
    public void ScriptMovesToPositionsAndCoordinates()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        AssertSuccess(client.Send("STAGE", "MoveTo", new { Coordinates = new[] { 100.0, 200.0, 30.0 } }));
        Assert.Equal([100.0, 200.0, 30.0], Coordinates(client));

        // Plane 1 of Z1 (10 planes, step 1 µm, stack direction 1) lies 4.5 µm above P1's centre.
        AssertSuccess(client.Send("STAGE", "Move", new { Name = "P1", ZStackName = "Z1", Plane = 1 }));
        Assert.Equal([0.0, 0.0, 4.5], Coordinates(client));
        // A named move also records P1 as the device's current position, which
        // ForgetCurrentPosition then clears.
        Assert.Equal("P1", microscope.Get<StageXYZComponent>().Device.CurrentPosition);

        AssertSuccess(client.Send("STAGE", "ForgetCurrentPosition"));
        Assert.Null(microscope.Get<StageXYZComponent>().Device.CurrentPosition);

        // The objective's limits reach the driver when it connects.
        var outside = client.Send("STAGE", "MoveTo", new { Coordinates = new[] { 60000.0, 0.0, 0.0 } });
        Assert.False(outside["Success"]!.GetValue<bool>());
        // 60000 µm in X is past the stage limits, so the move is refused with an out-of-limits
        // error.
        Assert.Contains("out of limits", (string?)outside["ErrorMessage"]);
        Assert.Equal("Position setting 'Nope' does not exit.", (string?)client.Send("STAGE", "Move", new { Name = "Nope" })["ErrorMessage"]);
    }

    [Fact]
    public void ScriptEditsAndRenamesPosition()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        // NewName renames the position in the same call that sets its fields.
        AssertSuccess(client.Send("STAGE", "PositionSet", new { Name = "P1", NewName = "Well A1", PositionX = 250.0, SkipPosition = true }));
        Assert.Equal(["Well A1"], client.Send("STAGE", "PositionNamesGet")["Names"]!.AsArray().Select(n => (string?)n));
        var position = client.Send("STAGE", "PositionGet", new { Name = "Well A1" });
        Assert.Equal(250.0, position["PositionX"]!.GetValue<double>());
        Assert.True(position["SkipPosition"]!.GetValue<bool>());

        // A value outside the objective's limits leaves the position unchanged.
        var refused = client.Send("STAGE", "PositionSet", new { Name = "Well A1", PositionY = 1e6 });
        // 1e6 µm in Y is outside the range, and the whole edit is refused.
        Assert.StartsWith("Position Y is out of range", (string?)refused["ErrorMessage"]);
        // After the rename the old name P1 no longer exists.
        Assert.Equal("Position settings 'P1' does not exist.", (string?)client.Send("STAGE", "PositionGet", new { Name = "P1" })["ErrorMessage"]);
    }

    [Fact]
    public void ScriptEditsZStack()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        AssertSuccess(client.Send("STAGE", "SetZStack", new { Name = "Z1", NewName = "Fine", Step = 0.5, Planes = 20 }));
        // The rename to Fine leaves Fine as the only z-stack name.
        Assert.Equal(["Fine"], client.Send("STAGE", "GetZStackNames")["Names"]!.AsArray().Select(n => (string?)n));
        var zStack = client.Send("STAGE", "GetZStack", new { Name = "Fine" });
        Assert.Equal(0.5, zStack["Step"]!.GetValue<double>());
        Assert.Equal(20, zStack["Planes"]!.GetValue<int>());

        // A rejected value leaves every field, the name included, unchanged.
        var refused = client.Send("STAGE", "SetZStack", new { Name = "Fine", NewName = "Coarse", Step = 150.0 });
        // The message shows 150 without decimals, and the GetZStack below shows the step is still
        // 0.5.
        Assert.Equal("Step value '150' must be between 0 and 100.", (string?)refused["ErrorMessage"]);
        Assert.Equal(0.5, client.Send("STAGE", "GetZStack", new { Name = "Fine" })["Step"]!.GetValue<double>());
    }

    [Fact]
    public void PanelStepsOnePlaneUpAndDown()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var stage = microscope.Get<StageXYZComponent>();
        // Plane 5 of Z1 lies at 4.5 - (5 - 1) × 1 = 0.5 µm.
        Assert.Null(stage.Device.Move("P1", "Z1", 5).Error);

        // Stack direction 1: the top is Z1's last plane (BeginMoveTop), 1 µm per plane below P1's centre + 4.5 µm.
        stage.ViewModel.PlaneUpCommand.Execute(null);
        // The panel command does not wait for the move itself, so WaitReady is called before the
        // new plane and Z are read, and it reports any error of the step.
        Assert.Null(stage.Device.WaitReady().Error);
        // One plane up is plane 6, one micrometre lower: 4.5 - 5 = -0.5.
        Assert.Equal((6, -0.5), (stage.Device.CurrentPlane, stage.Device.CurrentPositionZ));
        stage.ViewModel.PlaneDownCommand.Execute(null);
        Assert.Null(stage.Device.WaitReady().Error);
        Assert.Equal((5, 0.5), (stage.Device.CurrentPlane, stage.Device.CurrentPositionZ));

        Assert.Null(stage.Device.Move("P1", "Z1", 1).Error);
        stage.ViewModel.PlaneDownCommand.Execute(null);
        // Stepping down from plane 1 would reach plane 0; the error comes from WaitReady and the
        // plane stays at 1.
        Assert.Equal("Z-Stack plane must be larger than zero.", stage.Device.WaitReady().Error);
        Assert.Equal(1, stage.Device.CurrentPlane);
    }

    [Fact]
    public void MarkedZRangeSetsPlanesFromPosition()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var stage = microscope.Get<StageXYZComponent>();
        // The sample settings hold a single position, P1, so Single picks its range editor.
        var editor = stage.ViewModel.PositionSettingsListBox.Items.Single().RangeZEditor;
        foreach (var z in new[] { 30.0, -10.0 })
        {
            Assert.Null(stage.Device.MoveTo(new Vector3D(5, 5, z)).Error);
            // Update refreshes the view model from the device first, so each mark takes the Z just
            // reached.
            stage.ViewModel.Update();
            editor.MarkRangeZCommand.Execute(null);
        }

        // The two marks at 30 and -10 µm span a range of 30 - (-10) = 40 µm.
        Assert.Equal(40.0, stage.Device.PositionSettings.GetItem("P1")!.RangeZ);
        stage.Device.ZStackSettings.GetItem("Z1")!.PlanesFromPosition = true;
        Assert.Null(stage.Device.GetPositionPlaneCount("P1", "Z1", out int planes));
        // With PlanesFromPosition set, the plane count follows P1's range: 40 µm over Z1's 1 µm
        // step gives 40 planes.
        Assert.Equal(40, planes);
    }

    [Fact]
    public void TilesCoverSmallRange()
    {
        // 1000 µm plus one 500 µm tile at 10% overlap needs 4 tiles in X; 40 µm is below the grid minimum, so 1 in Y.
        Assert.Equal(Tuple.Create(4, 1), TileUtils.GetTileCount(1000, 40, 500, 500, 10));
        var overlap = TileUtils.GetTileOverlap(1000, 40, 500, 500, 4, 1);
        // Four 500 µm tiles spanning 1500 µm overlap by (2000 - 1500) / 3 ≈ 166.7 µm per gap,
        // which is 100 / 3 % of a tile; the check uses 6 decimal places.
        Assert.Equal(100.0 / 3, overlap.Item1, 6);
        // A single tile in Y has no neighbour, so its overlap is 0.
        Assert.Equal(0.0, overlap.Item2);
    }
}
