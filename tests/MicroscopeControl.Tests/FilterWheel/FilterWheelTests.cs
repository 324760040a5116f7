/*
 * Tests the ILFW filter wheel through script commands over JsonCommandServer, through its panel
 * view model, and with simulated, serial and MAC6000 drivers. InitializeWheel overwrites
 * ILFW_Driver.json before Initialize reads it, so each test chooses its own driver; StartWheel
 * then starts the wheel. Tests that start the microscope with FilterWheelComponent use the sample
 * driver settings instead. The xUnit collection keeps these tests from running in parallel with
 * the other tests in JsonServerCollection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FilterWheel;
using JsonCommandServer;
using MicroscopeCommon.Services.Devices;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class FilterWheelTests
{
    /// <summary>
    /// The failure message shows the server's ErrorMessage.
    /// </summary>
    private static void AssertSuccess(JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    /// <summary>
    /// Initializes the wheel as the program does, over the sample settings with ILFW_Driver.json replaced.
    /// </summary>
    private static FilterWheelComponent InitializeWheel(TestMicroscope microscope, string driverJson)
    {
        // This has to happen before Initialize, which loads the driver settings.
        File.WriteAllText(Path.Combine(microscope.SettingsDirectory, "Drivers", "Software", "ILFW_Driver.json"), driverJson);
        var wheel = new FilterWheelComponent();
        Assert.Null(wheel.Initialize("ILFW", "Filter wheel", microscope.Services));
        return wheel;
    }

    private static FilterWheelComponent StartWheel(TestMicroscope microscope, string driverJson)
    {
        var wheel = InitializeWheel(microscope, driverJson);
        Assert.Null(wheel.Start());
        return wheel;
    }

    [Fact]
    public void ScriptMovesToFilterAndSlot()
    {
        using var microscope = TestMicroscope.Start(typeof(FilterWheelComponent), typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();
        var device = microscope.Get<FilterWheelComponent>().Device;
        // Start moves to the startup filter of the device user settings.
        Assert.Equal("Empty", device.CurrentFilter);

        // In the sample settings GFP sits in slot 2.
        AssertSuccess(client.Send("ILFW", "Move", new { FilterName = "GFP" }));
        Assert.Equal("GFP", device.CurrentFilter);
        Assert.Equal(2, device.CurrentPosition);

        // A raw slot names no filter.
        AssertSuccess(client.Send("ILFW", "MoveTo", new { Position = 5 }));
        Assert.Equal(5, device.CurrentPosition);
        // A move by raw slot clears the current filter name.
        Assert.Null(device.CurrentFilter);

        Assert.Equal("Filter settings 'Nope' does not exit.", (string?)client.Send("ILFW", "Move", new { FilterName = "Nope" })["ErrorMessage"]);
        // Slot numbers run from 1 to 6, so 7 is rejected.
        Assert.Equal("Filter position must be larger or equal to 1 and smaller or equal to 6.",
            (string?)client.Send("ILFW", "MoveTo", new { Position = 7 })["ErrorMessage"]);
        // After the rejected MoveTo the current position reads as null.
        Assert.Null(device.CurrentPosition);
    }

    [Fact]
    public void PanelEditsSlotAndMovesToSelectedFilter()
    {
        using var microscope = TestMicroscope.Start(typeof(FilterWheelComponent));
        var wheel = microscope.Get<FilterWheelComponent>();
        var viewModel = wheel.ViewModel;
        // The selection starts on the startup filter the component moved to.
        Assert.Equal("Empty", viewModel.FilterSettingsListBox.SelectedItem?.Name);

        var gfp = viewModel.FilterSettingsListBox.Items.GetItem("GFP")!;
        // 0 is outside 1 to 6, so Save cannot run.
        gfp.PositionEdit = "0";
        Assert.False(gfp.SaveCommand.CanExecute(null));
        gfp.PositionEdit = "4";
        gfp.SaveCommand.Execute(null);

        viewModel.FilterSettingsListBox.SelectedItem = gfp;
        viewModel.MoveCommand.Execute(null);
        // The test waits up to 5 s for the device to be ready, then Update copies the device state
        // into the view model.
        Assert.Null(wheel.Device.WaitReady(5000).Error);
        viewModel.Update();
        Assert.Equal("GFP", viewModel.CurrentFilter);
        Assert.Equal(4, viewModel.CurrentPosition);
    }

    [Fact]
    public void SimulatedDeviceErrorDisconnects()
    {
        using var microscope = TestMicroscope.Start();
        var wheel = StartWheel(microscope,
            """{"DriverType":"SoftwareFilterWheel","FilterCount":6,"Delay":0,"CommandErrorPosition":3,"DeviceErrorPosition":4}""");
        try
        {
            // A command error keeps the connection; a device error drops it.
            Assert.Equal("Software simulated command error occurred.", wheel.Device.MoveTo(3).Error);
            Assert.Equal(DeviceStatus.Ready, wheel.Device.DeviceStatus);
            Assert.Equal("Software simulated device error occurred.", wheel.Device.MoveTo(4).Error);
            Assert.Equal(DeviceStatus.Disconnected, wheel.Device.DeviceStatus);
            Assert.Equal("The device is disconnected.", wheel.Device.Move("GFP").Error);
        }
        finally
        {
            // The wheel is disposed in finally because it was created outside the microscope's own
            // components.
            wheel.Dispose();
        }
    }

    [Fact]
    public void SerialDriverWithoutItsPortFailsToConnectAndShutsDown()
    {
        using var microscope = TestMicroscope.Start();
        var wheel = InitializeWheel(microscope,
            """{"DriverType":"SerialFilterWheel","VIDs":[],"PIDs":[],"SNs":[],"COM":"/dev/no-such-wheel","BaudRate":9600,"ReadTimeout":500,"MoveCommandPrefix":"P","MoveCommandSuffix":"\r","MoveCommandResponse":"OK\r","GetPositionCommand":"P?\r","Echo":false}""");
        Assert.Contains("Cannot connect to serial filter wheel.", wheel.Start());
        Assert.Equal(DeviceStatus.Disconnected, wheel.Device.DeviceStatus);
        wheel.Dispose();
    }

    [Fact]
    public void MAC6000DriverSendsMoveAndWaitsUntilIdle()
    {
        using var microscope = TestMicroscope.Start();
        // The driver JSON gives only an IP address, so the driver must connect on port 10001 to
        // reach this listener.
        using var listener = new TcpListener(IPAddress.Loopback, 10001);
        listener.Start();
        var received = new List<string>();
        // A fake controller: accepts every move, answers busy to the first STATUS after each move.
        var controller = Task.Run(() =>
        {
            using var socket = listener.AcceptSocket();
            var command = new StringBuilder();
            // Bytes are read one at a time; '\r' ends a command.
            var buffer = new byte[1];
            bool busy = false;
            while (socket.Receive(buffer) == 1)
            {
                if (buffer[0] != '\r') { command.Append((char)buffer[0]); continue; }
                lock (received) received.Add(command.ToString());
                // The first STATUS after a Rotat command gets "B" and later ones get "N"; any
                // other command gets ":A \r\n".
                var reply = command.ToString() == "STATUS S" ? (busy ? "B" : "N") : ":A \r\n";
                // busy is set after the reply is chosen, so it applies to the next command.
                busy = command.ToString().StartsWith("Rotat");
                command.Clear();
                socket.Send(Encoding.ASCII.GetBytes(reply));
            }
        });

        var wheel = StartWheel(microscope, """{"DriverType":"MAC6000FilterWheel","IPAddress":"127.0.0.1","FilterWheel":2}""");
        try
        {
            // Start moved to slot 1 and this call moves to slot 2. Each Rotat is followed by two
            // STATUS polls, "B" then "N", which gives the six commands below; FilterWheel 2 in the
            // JSON appears as S2.
            Assert.Null(wheel.Device.Move("GFP").Error);
            Assert.Equal(2, wheel.Device.CurrentPosition);
            lock (received)
                Assert.Equal(["Rotat S2 M 1", "STATUS S", "STATUS S", "Rotat S2 M 2", "STATUS S", "STATUS S"], received);
        }
        finally
        {
            wheel.Dispose();
        }
        // Disposing closes the connection, so Receive returns 0 and the fake controller's loop
        // ends.
        Assert.True(controller.Wait(5000));
    }
}
