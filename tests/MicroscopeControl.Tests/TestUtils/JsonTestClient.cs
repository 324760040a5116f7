using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using JsonCommandServer.Utilities;
using SoftwareCommon.Utilities;

namespace MicroscopeControl.Tests;

/// <summary>
/// Talks to the JSON command server (127.0.0.1:16951) as a script does. A request is an int32
/// length and that many bytes of ASCII JSON holding ComponentName, CommandName and the command's
/// properties; a reply is a uint32 length and the JSON response, then a uint32 length and binary
/// data. Use it in a test class of the <see cref="JsonServerCollection"/>.
/// </summary>
public sealed class JsonTestClient : IDisposable
{
    public const int Port = 16951;

    /// <summary>
    /// The key as the server gets it (JsonAuthenticationUtils), under the temporary home.
    /// </summary>
    public static string Key
    {
        get
        {
            string? error = JsonAuthenticationUtils.GetJsonSecretKey(out string key);
            return error == null ? key : throw new InvalidOperationException(error);
        }
    }

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    private JsonTestClient(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        _stream.ReadTimeout = 30_000;
    }

    /// <summary>
    /// Connects (retrying for up to 5 s, as the server binds on its own thread after Start) and,
    /// unless told not to, authenticates with the key from the key file.
    /// </summary>
    public static JsonTestClient Connect(bool authenticate = true)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, Port);
                var jsonClient = new JsonTestClient(client);
                if (authenticate)
                {
                    var response = jsonClient.Send("System", "Authenticate",
                        new { AuthenticationSecretKey = Key });
                    if (!response["Success"]!.GetValue<bool>())
                        throw new InvalidOperationException((string?)response["ErrorMessage"]);
                }
                return jsonClient;
            }
            catch (Exception ex)
            {
                client.Dispose();
                if (ex is not SocketException || DateTime.UtcNow >= deadline)
                    throw;
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Sends a command; the properties of arguments (e.g. new { X = 1.0 }) are the command's
    /// properties, named as in C#. Returns the JSON response.
    /// </summary>
    public JsonNode Send(string componentName, string commandName, object? arguments = null)
    {
        return SendWithData(componentName, commandName, arguments).Response;
    }

    public (JsonNode Response, byte[] Data) SendWithData(string componentName, string commandName, object? arguments = null)
    {
        var request = arguments is null ? new JsonObject() : JsonSerializer.SerializeToNode(arguments, Json.DefaultJsonOptions)!.AsObject();
        request["ComponentName"] = componentName;
        request["CommandName"] = commandName;
        return SendJson(request);
    }

    public (JsonNode Response, byte[] Data) SendJson(JsonObject request)
    {
        // The default encoder writes non-ASCII characters as \uXXXX, so the request is ASCII.
        var json = Encoding.ASCII.GetBytes(request.ToJsonString());
        _stream.Write(BitConverter.GetBytes(json.Length));
        _stream.Write(json);

        var response = JsonNode.Parse(Encoding.ASCII.GetString(ReadBlock()))!;
        return (response, ReadBlock());
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    private byte[] ReadBlock()
    {
        var length = new byte[4];
        _stream.ReadExactly(length);
        var block = new byte[BitConverter.ToUInt32(length)];
        _stream.ReadExactly(block);
        return block;
    }
}
