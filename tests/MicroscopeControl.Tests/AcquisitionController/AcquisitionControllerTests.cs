/*
 * Exercises the acquisition controller in a test microscope. Two tests send commands through the
 * JSON command server and check the replies and the saved file. A third writes a driver settings
 * file that points an RTC1 driver at a local TCP listener acting as the controller, then checks
 * every message that listener receives. ReadAcquisition decodes the acquisition message captured
 * by that test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AcquisitionController;
using IlluminationModule;
using JsonCommandServer;
using MicroscopeCommon.Services.Devices;
using ObjectiveBlock;
using StageXYZ;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class AcquisitionControllerTests
{
    /// <summary>
    /// Components the acquisition controller looks up; the first and third tests start them, the
    /// second does without.
    /// </summary>
    private static readonly Type[] Dependencies = [typeof(IlluminationModuleComponent), typeof(StageXYZComponent), typeof(ObjectiveBlockComponent)];

    private static void AssertSuccess(JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    [Fact]
    public void ScriptAcquiresWithNamedPresets()
    {
        using var microscope = TestMicroscope.Start([typeof(AcquisitionControllerComponent), .. Dependencies, typeof(JsonCommandServerComponent)]);
        using var client = JsonTestClient.Connect();

        AssertSuccess(client.Send("ACQ", "Acquire", new { IlluminationSettings = "488", ExposureSettings = "Default" }));
        // An unknown preset name fails the command with the controller's own message, checked word
        // for word.
        Assert.Equal("Illumination settings 'Nope' does not exit.",
            (string?)client.Send("ACQ", "Acquire", new { IlluminationSettings = "Nope", ExposureSettings = "Default" })["ErrorMessage"]);
        Assert.Equal("Exposure settings 'Nope' does not exit.",
            (string?)client.Send("ACQ", "Acquire", new { IlluminationSettings = "488", ExposureSettings = "Nope" })["ErrorMessage"]);
    }

    [Fact]
    public void ScriptSetsAndSavesTiltFactors()
    {
        using var microscope = TestMicroscope.Start(typeof(AcquisitionControllerComponent), typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();

        // An omitted factor is left as it was.
        AssertSuccess(client.Send("ACQ", "SetTiltFactors", new { Illumin1TiltFactor = 0.5 }));
        AssertSuccess(client.Send("ACQ", "SetTiltFactors", new { Illumin2TiltFactor = -0.25 }));
        var factors = client.Send("ACQ", "GetTiltFactors");
        Assert.Equal(0.5, factors["Illumin1TiltFactor"]!.GetValue<double>());
        Assert.Equal(-0.25, factors["Illumin2TiltFactor"]!.GetValue<double>());

        AssertSuccess(client.Send("ACQ", "SaveTiltFactors"));
        // The factors are saved per objective, in the folder of the current objective.
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(microscope.SettingsDirectory, "Objective", "Water immersion 25X", "ACQ_Objective.json")))!;
        Assert.Equal(0.5, saved["Illumin1TiltFactor"]!.GetValue<double>());
        Assert.Equal(-0.25, saved["Illumin2TiltFactor"]!.GetValue<double>());
    }

    [Fact]
    public void RTC1DriverSendsExposureAndChecksReply()
    {
        using var microscope = TestMicroscope.Start(Dependencies);
        // Port 0 lets the system pick a free port; the driver settings below read it back from
        // LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string[] ranges = ["0to5V", "0to10V", "-5to5V", "-10to10V"];
        // Cycles the four range names over 12 channels, so channel 5 gets ranges[1], "0to10V"; the
        // RCAR check below expects range index channel % 4.
        var voltages = Enumerable.Range(0, 12).Select(i => ranges[i % 4]).ToArray();
        var received = new List<byte[]>();
        // A fake controller: reads each message by its header, answers "OK" to all but the second acquisition.
        var controller = Task.Run(() =>
        {
            using var socket = listener.AcceptSocket();
            using var stream = new NetworkStream(socket);
            var header = new byte[8];
            int acquisitions = 0;
            // With throwOnEndOfStream false, ReadAtLeast returns fewer than 8 bytes once the
            // driver closes the connection, which ends the loop and the task.
            while (stream.ReadAtLeast(header, 8, false) == 8)
            {
                // Bytes 4 to 7 of the header hold the payload length, so an RCAR message with
                // length 4 is 12 bytes in all.
                var message = new byte[8 + BitConverter.ToUInt32(header, 4)];
                header.CopyTo(message, 0);
                stream.ReadExactly(message, 8, message.Length - 8);
                // Locked because the test thread reads the list while this task may still be
                // adding to it.
                lock (received) received.Add(message);
                bool isAcquisition = Encoding.ASCII.GetString(message, 0, 4) == "RCDA";
                // The && skips ++acquisitions for non-RCDA messages, so only acquisitions are
                // counted.
                stream.Write(Encoding.ASCII.GetBytes(isAcquisition && ++acquisitions == 2 ? "NO" : "OK"));
            }
        });

        // Points the ACQ driver at the listener: 12 AO channels with the cycled ranges, no offset
        // encoding, and 12 DO channels.
        File.WriteAllText(Path.Combine(microscope.SettingsDirectory, "Drivers", "Software", "ACQ_Driver.json"), new JsonObject
        {
            ["DriverType"] = "RTC1AcquisitionController", ["IPAddress"] = "127.0.0.1", ["Port"] = ((IPEndPoint)listener.LocalEndpoint).Port,
            ["AOCount"] = 12, ["AOVoltages"] = new JsonArray(voltages.Select(v => JsonValue.Create(v)).ToArray()),
            ["AOOffsetEncoding"] = new JsonArray(Enumerable.Repeat(false, 12).Select(v => JsonValue.Create(v)).ToArray()), ["DOCount"] = 12,
        }.ToJsonString());
        // The test microscope started without this component, so it is taken through Initialize,
        // LoadDependencies and Start here, in that order, after the driver file exists.
        var acq = new AcquisitionControllerComponent();
        try
        {
            Assert.Null(acq.Initialize("ACQ", "Acquisition Controller", microscope.Services));
            Assert.Null(acq.LoadDependencies(microscope.Components));
            Assert.Null(acq.Start());
            // The first acquisition is answered "OK", so it succeeds.
            Assert.Null(acq.Device.Acquire("488", "Default", true, false).Error);

            lock (received)
            {
                // Connect sets each AO channel's range: "RCAR", size 4, 'A', channel, range index, 0.
                for (byte channel = 0; channel < 12; channel++)
                    Assert.Equal(new byte[] { (byte)'R', (byte)'C', (byte)'A', (byte)'R', 4, 0, 0, 0, (byte)'A', channel, (byte)(channel % 4), 0 }, received[channel]);
                // Twelve RCAR messages from connecting plus the single RCDA message; nothing else
                // was sent.
                Assert.Equal(13, received.Count);
                var doChannels = ReadAcquisition(received[12]);
                // Camera 1 (DO 1) is triggered, camera 2 (DO 2) not; all channels last equally long.
                Assert.Contains(doChannels[1], step => step.High);
                Assert.DoesNotContain(doChannels[2], step => step.High);
                Assert.Single(doChannels.Select(steps => steps.Sum(step => step.Ticks)).Distinct());
            }

            // The listener answers the second RCDA message with "NO", which fails the acquisition
            // and leaves the device disconnected.
            Assert.Equal("OK response not received from RTC 1 controller.", acq.Device.Acquire("488", "Default", true, false).Error);
            Assert.Equal(DeviceStatus.Disconnected, acq.Device.DeviceStatus);
        }
        finally
        {
            acq.Dispose();
        }
        // The listener's loop ends only when its connection stops delivering headers, so this
        // checks that happened within five seconds of disposal.
        Assert.True(controller.Wait(5000));
    }

    /// <summary>
    /// Walks an "RCDA" message: 12 AO channels ('A', channel, count, count × 8 bytes), then 12 DO
    /// channels ('D', channel, count, count × (ticks, value, 0)), ending at the message end. Returns the DO steps.
    /// </summary>
    private static List<(int Ticks, bool High)>[] ReadAcquisition(byte[] message)
    {
        Assert.Equal("RCDA", Encoding.ASCII.GetString(message, 0, 4));
        var doChannels = new List<(int Ticks, bool High)>[12];
        // Skips the 8-byte header: four letters, then the length.
        int offset = 8;
        foreach (var (kind, stepSize) in new[] { ('A', 8), ('D', 4) })
        {
            for (byte channel = 0; channel < 12; channel++)
            {
                // Each channel block opens with its kind letter and channel number, channels in
                // order 0 to 11.
                Assert.Equal(new byte[] { (byte)kind, channel }, message[offset..(offset + 2)]);
                // A UInt16 step count follows the two marker bytes, making a 4-byte block head.
                int count = BitConverter.ToUInt16(message, offset + 2);
                offset += 4;
                if (kind == 'D')
                    doChannels[channel] = Enumerable.Range(0, count)
                        .Select(i => ((int)BitConverter.ToUInt16(message, offset + 4 * i), message[offset + 4 * i + 2] == 1)).ToList();
                // AO steps are skipped unread at 8 bytes each; a DO channel with 3 steps moves
                // offset by 12.
                offset += count * stepSize;
            }
        }
        // Ending exactly at the message length shows no bytes were left over or missing.
        Assert.Equal(message.Length, offset);
        return doChannels;
    }
}
