/*
 * Drives the JSON command server over a local TCP connection while a test microscope runs the
 * filter wheel, time-lapse controller and server components. Each test starts its own microscope
 * and then connects a JsonTestClient, which authenticates unless told not to. The tests check the
 * ErrorMessage and Success fields of the replies for these cases: refusal before authentication,
 * the System component's listing and type queries, SaveAllSettings writing per-component files or
 * warning, a rejected non-text name, and a bad length prefix that drops one connection while the
 * server keeps accepting new ones.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

using FilterWheel;
using JsonCommandServer;
using TimeLapseController;

namespace MicroscopeControl.Tests;

/// <summary>
/// The server listens on one fixed port, so this class shares the non-parallel collection with
/// every other class that starts it.
/// </summary>
[Collection(JsonServerCollection.Name)]
public class JsonCommandServerTests
{
    /// <summary>
    /// A missing ErrorMessage property gives null, so a null result means the reply carried no
    /// error.
    /// </summary>
    private static string? Error(JsonNode response) => (string?)response["ErrorMessage"];

    /// <summary>
    /// Starting the time-lapse controller matters: SaveAllSettings refuses to run without it, as
    /// SaveAllSettingsNeedsTheTimeLapseController shows.
    /// </summary>
    private static TestMicroscope Start() =>
        TestMicroscope.Start(typeof(FilterWheelComponent), typeof(TimeLapseControllerComponent), typeof(JsonCommandServerComponent));

    [Fact]
    public void CommandsBeforeAuthenticationAreRefused()
    {
        using var microscope = Start();
        // Without authentication the session starts closed to every command except Authenticate.
        using var client = JsonTestClient.Connect(authenticate: false);

        Assert.Equal("Client is not authenticated. Please send an authentication command first.", Error(client.Send("System", "Ping")));
        // A wrong key is refused but does not end the connection: the same client authenticates on
        // the next attempt.
        Assert.Equal("Authentication failed. Invalid secret key.",
            Error(client.Send("System", "Authenticate", new { AuthenticationSecretKey = "wrong" })));

        // The session stays open for the right key.
        var key = JsonTestClient.Key;
        // Key is the secret the running server accepts; after it, the Ping that was refused above
        // now succeeds.
        Assert.True(client.Send("System", "Authenticate", new { AuthenticationSecretKey = key })["Success"]!.GetValue<bool>());
        Assert.True(client.Send("System", "Ping")["Success"]!.GetValue<bool>());
    }

    [Fact]
    public void SystemListsComponentsAndTheirTypes()
    {
        using var microscope = Start();
        using var client = JsonTestClient.Connect();

        var list = client.Send("System", "GetComponentList");
        // Names and types come back as two parallel arrays, so a component's type is found at the
        // index of its name.
        var names = list["ComponentNames"]!.AsArray().Select(n => (string)n!).ToList();
        var types = list["ComponentTypes"]!.AsArray().Select(n => (string)n!).ToList();
        // Sorting makes the check independent of the server's listing order; the time-lapse
        // controller does not appear among the names.
        Assert.Equal(["ILFW", "System"], names.Order());
        Assert.Equal("SystemCommandExecutor", types[names.IndexOf("System")]);
        Assert.Equal("FilterWheel", types[names.IndexOf("ILFW")]);

        // GetComponentType takes the name to look up in QueryComponentName, not in ComponentName,
        // which here addresses the System component itself.
        Assert.Equal("FilterWheel", (string?)client.Send("System", "GetComponentType", new { QueryComponentName = "ILFW" })["ComponentType"]);
        Assert.Equal("Component with name 'TLAPSE' does not exist in the system.",
            Error(client.Send("System", "GetComponentType", new { QueryComponentName = "TLAPSE" })));
        // An unknown component and an unknown command each get their own message, quoted here
        // exactly as the server words them.
        Assert.Equal("Component with name 'NOPE' does not exit in the system.", Error(client.Send("NOPE", "Ping")));
        Assert.Equal("Command with name 'Nope' does not exit in the system.", Error(client.Send("System", "Nope")));
    }

    [Fact]
    public void SaveAllSettingsWritesUserSettingsOrWarns()
    {
        using var microscope = Start();
        using var client = JsonTestClient.Connect();
        // The target is a sibling folder named Saved next to the settings directory, so the saved
        // files do not overwrite the loaded ones.
        var directory = Path.Combine(Path.GetDirectoryName(microscope.SettingsDirectory)!, "Saved");
        Directory.CreateDirectory(directory);

        // No ErrorMessage means every component saved; the filter wheel writes one file per
        // settings group, prefixed with its name ILFW.
        Assert.Null(Error(client.Send("System", "SaveAllSettings", new { Directory = directory })));
        Assert.True(File.Exists(Path.Combine(directory, "ILFW_DeviceSettings.json")));
        Assert.True(File.Exists(Path.Combine(directory, "ILFW_FilterSettings.json")));

        // A directory under a file cannot be written: the warning names the component.
        var response = client.Send("System", "SaveAllSettings", new { Directory = Path.Combine(directory, "ILFW_FilterSettings.json", "x") });
        // The target path runs through an existing file, so no folder can be created there; the
        // save fails with a warning that lists the failing component.
        Assert.False(response["Success"]!.GetValue<bool>());
        Assert.StartsWith("Some settings were not saved. ILFW: ", Error(response));
    }

    [Fact]
    public void SaveAllSettingsNeedsTheTimeLapseController()
    {
        // Only the server is started here, so the System command has no time-lapse controller to
        // delegate the save to.
        using var microscope = TestMicroscope.Start(typeof(JsonCommandServerComponent));
        using var client = JsonTestClient.Connect();

        Assert.Equal("Time-lapse controller component not found. Cannot save settings.",
            Error(client.Send("System", "SaveAllSettings", new { Directory = microscope.SettingsDirectory })));
    }

    [Fact]
    public void NamesThatAreNotTextAreRefused()
    {
        using var microscope = Start();
        // The client stays unauthenticated, which shows that a malformed command is rejected
        // before the authentication check.
        using var client = JsonTestClient.Connect(authenticate: false);

        // ComponentName is a number rather than a string, which counts as a missing required
        // field; SendJson sends the raw object so the test can build that invalid shape.
        Assert.Equal("JSON representation of command is not valid or required fields 'ComponentName' or 'CommandName' do not exist.",
            Error(client.SendJson(new JsonObject { ["ComponentName"] = 1, ["CommandName"] = "Ping" }).Response));
        // After the rejected command the session is still open and still unauthenticated.
        Assert.Equal("Client is not authenticated. Please send an authentication command first.", Error(client.Send("System", "Ping")));
    }

    [Fact]
    public void MalformedLengthEndsOnlyTheSession()
    {
        using var microscope = Start();
        // Connecting once waits until the server listens.
        JsonTestClient.Connect(authenticate: false).Dispose();
        // A raw socket is used so the test can send a length prefix that JsonTestClient would
        // never produce.
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            // The ten-second timeout makes Receive throw instead of blocking forever if the server
            // neither replies nor closes.
            socket.ReceiveTimeout = 10_000;
            socket.Connect(IPAddress.Loopback, JsonTestClient.Port);
            // BitConverter gives the four bytes of the Int32 -1, a negative message length.
            socket.Send(BitConverter.GetBytes(-1));
            // The server closes the connection without a reply.
            Assert.Equal(0, socket.Receive(new byte[8]));
        }

        // A fresh connection that authenticates and pings shows the bad prefix ended only that one
        // session, not the listener.
        using var client = JsonTestClient.Connect();
        Assert.True(client.Send("System", "Ping")["Success"]!.GetValue<bool>());
    }
}
