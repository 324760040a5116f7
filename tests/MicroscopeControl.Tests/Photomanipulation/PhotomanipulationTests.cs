/*
 * Exercises the photomanipulation component's region, position and scanner-offset commands over
 * the JSON server, with the stage component started alongside it, and checks the exact error of
 * each rejected request. Set commands send only the fields to change, and the following Get
 * confirms both the change and the fields left untouched. The last test calls the 3.1.0 region
 * settings converter directly on an empty 3.0.0 list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonCommandServer;
using Photomanipulation;
using Photomanipulation.Models.Settings;
using Photomanipulation.Services.SettingsConverters;
using StageXYZ;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class PhotomanipulationTests
{
    /// <summary>
    /// The server's error text becomes the assertion message, so a failing call shows why it
    /// failed.
    /// </summary>
    private static void AssertSuccess(JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    [Fact]
    public void ScriptEditsRegionsPositionsAndBaseOffsets()
    {
        using var microscope = TestMicroscope.Start(typeof(PhotomanipulationComponent), typeof(StageXYZComponent), typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();

        Assert.Contains("Rectangle 10x10um", client.Send("PHMAN", "GetRegionNames")["Names"]!.AsArray().Select(n => (string?)n));
        // Only Width and ExposureTime are sent; the GetRegion below shows that the region's Type
        // is kept.
        AssertSuccess(client.Send("PHMAN", "SetRegion", new { Name = "Rectangle 10x10um", Width = 20.0, ExposureTime = 100 }));
        var region = client.Send("PHMAN", "GetRegion", new { Name = "Rectangle 10x10um" });
        Assert.Equal("Rectangle", (string?)region["Type"]);
        Assert.Equal(20.0, region["Width"]!.GetValue<double>());
        Assert.Equal(100, region["ExposureTime"]!.GetValue<int>());

        Assert.Equal(["P1"], client.Send("PHMAN", "GetPositionNames")["Names"]!.AsArray().Select(n => (string?)n));
        // Region links the position to an existing region by name; an unknown name is refused, as
        // the theory below shows.
        AssertSuccess(client.Send("PHMAN", "SetPosition", new { Name = "P1", OffsetX = 12.5, Region = "Rectangle 10x10um" }));
        var position = client.Send("PHMAN", "GetPosition", new { Name = "P1" });
        Assert.Equal(12.5, position["OffsetX"]!.GetValue<double>());
        Assert.Equal("Rectangle 10x10um", (string?)position["Region"]);

        AssertSuccess(client.Send("PHMAN", "OffsetsBaseSet", new { OffsetsBase = new { Scanner1Offset = 0.1, Scanner2Offset = 0.2, Scanner3Offset = 0.3, Scanner4Offset = 0.4 } }));
        // The scanner offsets come back nested under OffsetsBase, and the third one equals the
        // value just set.
        Assert.Equal(0.3, client.Send("PHMAN", "OffsetsBaseGet")["OffsetsBase"]!["Scanner3Offset"]!.GetValue<double>());
    }

    [Theory]
    [InlineData("GetRegion", "{\"Name\":\"Nope\"}", "Region settings 'Nope' does not exist.")]
    [InlineData("SetRegion", "{\"Name\":\"Rectangle 10x10um\",\"StepSize\":3}", "Height value '10' must be divisible by step size value '3'.")]
    [InlineData("SetRegion", "{\"Name\":\"Rectangle 10x10um\",\"ExposureTime\":5}", "The exposure time per line must be between 1 ms and 300 ms.")]
    [InlineData("GetPosition", "{\"Name\":\"Nope\"}", "Position settings 'Nope' does not exist.")]
    [InlineData("SetPosition", "{\"Name\":\"P1\",\"Region\":\"Nope\"}", "Region settings 'Nope' does not exist.")]
    [InlineData("SetPosition", "{\"Name\":\"P1\",\"OffsetZ\":500.5}", "OffsetZ value '500.5' must be between -500 and 500 micrometers.")]
    public void InvalidRequestReturnsItsError(string command, string arguments, string error)
    {
        using var microscope = TestMicroscope.Start(typeof(PhotomanipulationComponent), typeof(StageXYZComponent), typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();

        // The argument text is parsed to a JSON object so that each case can send its own set of
        // fields.
        Assert.Equal(error, (string?)client.Send("PHMAN", command, JsonNode.Parse(arguments))["ErrorMessage"]);
    }

    [Fact]
    public void ConverterAddsDefaultRegionsWithTheirExposure()
    {
        // A null return means success; the converter fills converted with the new JSON text.
        Assert.Null(new RegionSettingsConverterV3_1_0().Convert("{\"Items\":[],\"Version\":\"3.0.0\"}", out var converted, null));

        // Each item is deserialized into the program's own region settings type, so the test sees
        // the converted fields as the program reads them.
        var regions = JsonNode.Parse(converted!)!["Items"]!.AsArray().Select(item => item.Deserialize<RegionUserSettings>()!);
        Assert.Equal(["Rectangle 10x10um", "Ellipse 10x10um"], regions.Select(r => r.Name));
        // Both added default regions carry an ExposureTime of 200.
        Assert.All(regions, r => Assert.Equal(200, r.ExposureTime));
    }
}
