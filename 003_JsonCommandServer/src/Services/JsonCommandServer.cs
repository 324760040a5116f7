/*
 * Runs a TCP server, bound only to loopback, that serves one client at a time on its own thread.
 * Each request is a length-prefixed ASCII JSON message that names a component and a command. That
 * name pair selects a registered command type; the message is deserialized into it and run on the
 * component's executor. The reply is a length-prefixed JSON part followed by a length-prefixed
 * binary part. A session must authenticate with the stored key before other commands run, and
 * ending a session resets every executor and clears authentication.
 */
using System.Collections.Immutable;

using SoftwareCommon.Utilities;

using JsonCommandServer.Utilities;
using JsonCommandServer.Models.Commands;

using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;

using Socket = System.Net.Sockets.Socket;

namespace JsonCommandServer.Services;

public class JsonCommandServer : IDisposable
{
    /// <summary>
    /// The server binds this fixed port on the loopback address only.
    /// </summary>
    public const int Port = 16951;

    public bool Connected { get; private set; }

    /// <summary>
    /// Poll timeout in microseconds, so 100 ms. It is the longest the accept and read loops wait
    /// before they recheck the stop flag.
    /// </summary>
    private const int ListenTimeout = 100_000;
    /// <summary>
    /// Milliseconds between checks, while a command runs, that the client is still connected.
    /// </summary>
    private const int CheckConnectionSleepTime = 200;

    private const string CommandSuffix = "Command";

    private readonly Thread _serverThread;
    /// <summary>
    /// Set by Dispose and read by the accept, read and execute loops; each loop exits at its next
    /// check.
    /// </summary>
    private bool _stopServerThread;

    private readonly IImmutableDictionary<string, ICommandExecutor> _commandExecutors;
    /// <summary>
    /// Keyed by the executor's registered name and the command class name without its "Command"
    /// suffix, e.g. ("System", "Ping") for PingCommand.
    /// </summary>
    private readonly IImmutableDictionary<(string componentName, string commandName), Type> _commandTypes;

    private readonly string _authenticationSecretKey;
    /// <summary>
    /// Per session: set by a matching Authenticate command and cleared when the session ends.
    /// </summary>
    private bool _isAuthenticated;

    /// <summary>
    /// Builds the command lookup table, creates the thread without starting it, and loads the key.
    /// It throws if a command type is not an ICommand, a name lacks the suffix, two executors
    /// expose the same name pair, or the key cannot be read or created.
    /// </summary>
    public JsonCommandServer(IImmutableDictionary<string, ICommandExecutor> commandExecutors)
    {
        _commandExecutors = commandExecutors;

        var dictionaryBuilder = ImmutableDictionary.CreateBuilder<(string componentName, string commandName), Type>();
        foreach (var (name, executor) in _commandExecutors)
        {
            foreach (var commandType in executor.CommandsType)
            {
                var commandName = GetCommandName(commandType);
                dictionaryBuilder.Add((name, commandName), commandType);
            }
        }

        _commandTypes = dictionaryBuilder.ToImmutable();

        _serverThread = new Thread(Run);
        _serverThread.Priority = ThreadPriority.AboveNormal;

        var error = JsonAuthenticationUtils.GetJsonSecretKey(out _authenticationSecretKey);
        if (error != null)
        {
            throw new Exception(error);
        }
    }

    public void Start()
    {
        _serverThread.Start();
    }

    public void Dispose()
    {
        // The thread sees the flag within one poll period. Join waits at most one second, and
        // Dispose returns even if the thread has not finished by then.
        _stopServerThread = true;
        if (_serverThread.IsAlive)
        {
            _serverThread.Join(1000);
        }
    }

    private void Run()
    {
        var serverSocket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                                      System.Net.Sockets.SocketType.Stream,
                                      System.Net.Sockets.ProtocolType.Tcp);
        try
        {
            serverSocket.NoDelay = true;

            var value = BitConverter.GetBytes(1);
            const int SIO_LOOPBACK_FAST_PATH = unchecked((int)0x98000010);
            // The I/O control call is made only on Windows.
            if (OperatingSystem.IsWindows()) serverSocket.IOControl(SIO_LOOPBACK_FAST_PATH, value, null);

            serverSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.IpTimeToLive, optionValue: true);

            var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, Port);
            serverSocket.Bind(endpoint);
            // Sessions are handled one after another on this thread, so a second client is not
            // served until the current session ends.
            serverSocket.Listen(backlog: 0);

            while (!_stopServerThread)
            {
                // Waits up to 100 ms for a pending connection, so the stop flag is rechecked
                // regularly.
                if (!serverSocket.Poll(ListenTimeout, System.Net.Sockets.SelectMode.SelectRead))
                {
                    continue;
                }

                var clientSocket = serverSocket.Accept();
                try
                {
                    clientSocket.NoDelay = true;

                    // Blocks for the whole session. It returns when the client disconnects, sends
                    // a bad length, or the server is stopping.
                    HandleClientSession(clientSocket);
                    if (clientSocket.Connected)
                    {
                        clientSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    }
                }
                finally
                {
                    clientSocket.Close();
                }
            }

            if (serverSocket.Connected)
            {
                serverSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
            }
        }
        finally
        {
            serverSocket.Close();
        }
    }

    private void HandleClientSession(Socket socket)
    {
        Connected = true;

        // A 1 MiB buffer reused for every request; its size caps the length of any accepted
        // message.
        byte[] buffer = new byte[1024 * 1024];

        while (true)
        {
            // === Read request ===

            // Read message length
            if (!ReadSocket(socket, buffer, 4))
            {
                break;
            }
            // The length prefix is read in the machine's byte order by BitConverter. A value of 0,
            // a negative value, or 1,048,576 or more ends the session.
            var jsonMessageLength = BitConverter.ToInt32(buffer, 0);

            // Read message
            if (jsonMessageLength <= 0 || jsonMessageLength >= buffer.Length || !ReadSocket(socket, buffer, jsonMessageLength))
            {
                break;
            }
            // ASCII decoding, one byte per character.
            var jsonMessage = System.Text.Encoding.ASCII.GetString(buffer, 0, jsonMessageLength);

            // === Process command ===

            var result = ProcessMessage(jsonMessage, socket);
            // Null means the client left or the server stopped during a command. Error replies are
            // not null, so the session stays open after them.
            if (result is null)
            {
                break;
            }

            // == Prepare response ==

            var (jsonResponse, binaryResponse) = result.Value;
            // The binary part is optional; when there is none, its length is sent as 0.
            var binaryResponseLength = binaryResponse?.Length ?? 0;

            // Frame layout: 4-byte JSON length, JSON bytes, 4-byte binary length, binary bytes.
            // For example, a 20-character JSON reply with no binary data is 4 + 20 + 4 + 0 = 28
            // bytes. ASCII gives one byte per character, so the string length equals its byte
            // count.
            var responseMsg = new byte[4 + jsonResponse.Length + 4 + binaryResponseLength];

            Buffer.BlockCopy(BitConverter.GetBytes((uint)jsonResponse.Length), 0, responseMsg, 0, 4);
            System.Text.Encoding.ASCII.GetBytes(jsonResponse, 0, jsonResponse.Length, responseMsg, 4);

            Buffer.BlockCopy(BitConverter.GetBytes((uint)binaryResponseLength), 0, responseMsg, 4 + jsonResponse.Length, 4);
            if (binaryResponseLength > 0)
            {
                Buffer.BlockCopy(binaryResponse, 0, responseMsg, 4 + jsonResponse.Length + 4, binaryResponseLength);
            }

            // == Send response ==

            if (!SendSocket(socket, responseMsg, responseMsg.Length))
            {
                break;
            }
        }

        // Every exit from the loop reaches this point, so executors are reset and the next client
        // starts unauthenticated.
        foreach (var executor in _commandExecutors.Values)
        {
            executor.ResetExecutor();
        }

        _isAuthenticated = false;

        Connected = false;
    }

    /// <summary>
    /// Returns the JSON and binary reply, or null to end the session. Lookup and parsing run before
    /// the authentication check, so an unknown component or command is reported even before
    /// authenticating.
    /// </summary>
    private (string message, byte[] binaryResponse)? ProcessMessage(string message, Socket socket)
    {
        var result = GetCommandInfo(message);
        if (result == null)
        {
            return ErrorResponse("JSON representation of command is not valid or required fields 'ComponentName' or 'CommandName' do not exist.");
        }

        var (componentName, commandName) = result.Value;

        // Check received command name exists
        if (!_commandExecutors.TryGetValue(componentName, out var executor))
        {
            return ErrorResponse($"Component with name '{componentName}' does not exit in the system.");
        }

        if (!_commandTypes.TryGetValue((componentName, commandName), out var commandType))
        {
            return ErrorResponse($"Command with name '{commandName}' does not exit in the system.");
        }

        // Deserialize command
        var error = Json.TryLoadFromJsonString(message, commandType, out var commandObject);
        if (error != null)
        {
            return ErrorResponse($"JSON representation of command is not valid: {error}");
        }

        var command = (ICommand)commandObject;

        // Execute command
        IResponse response;

        // Before authentication, only the Authenticate command is accepted, and it is handled here
        // without reaching the executor. After authentication, an Authenticate command is executed
        // like any other command.
        if (!_isAuthenticated)
        {
            if (command is not AuthenticateCommand authenticationCommand)
            {
                return ErrorResponse("Client is not authenticated. Please send an authentication command first.");
            }

            if (authenticationCommand.AuthenticationSecretKey != _authenticationSecretKey)
            {
                return ErrorResponse("Authentication failed. Invalid secret key.");
            }

            _isAuthenticated = true;
            response = new BaseResponse();
        }
        else
        {
            var cts = new CancellationTokenSource();
            // Runs the command off this thread so the loop below can watch the connection while it
            // runs.
            var task = SystemTaskUtils.Run(() => executor.Execute(command, cts.Token));

            while (!task.Wait(CheckConnectionSleepTime))
            {
                // On disconnect or stop, the command is cancelled and awaited, and null then ends
                // the session without a reply.
                if (!IsSocketConnected(socket) || _stopServerThread)
                {
                    cts.Cancel();
                    task.Wait();

                    return null;
                }
            }

            response = task.Result;
        }

        return ResponseToJson(response);
    }

    /// <summary>
    /// Reads exactly length bytes into buffer from offset 0, using as many Receive calls as needed.
    /// Returns false on a disconnect, a socket error, or a stop request seen between 100 ms polls.
    /// </summary>
    private bool ReadSocket(Socket socket, byte[] buffer, int length)
    {
        var totalBytesRead = 0;
        while (totalBytesRead < length)
        {
            // Wait until data is received
            while (true)
            {
                try
                {
                    if (socket.Poll(ListenTimeout, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        break;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // Client disconnected
                    return false;
                }

                if (_stopServerThread)
                {
                    return false;
                }
            }

            // Read received data
            int bytesRead;

            try
            {
                bytesRead = socket.Receive(buffer, totalBytesRead, length - totalBytesRead, System.Net.Sockets.SocketFlags.None);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Client disconnected
                return false;
            }

            // Receive returning 0 after Poll reported the socket readable means the peer closed
            // the connection.
            if (bytesRead > 0)
            {
                totalBytesRead += bytesRead;
            }
            else
            {
                // Client disconnected
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sends the first length bytes, looping because Send may take only part of the buffer. Returns
    /// false on a socket error or a send of zero bytes.
    /// </summary>
    private bool SendSocket(Socket socket, byte[] buffer, int length)
    {
        var totalBytesSent = 0;
        while (totalBytesSent < length)
        {
            int bytesSent;
            try
            {
                bytesSent = socket.Send(buffer, totalBytesSent, length - totalBytesSent, System.Net.Sockets.SocketFlags.None);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Client disconnected
                return false;
            }

            if (bytesSent > 0)
            {
                totalBytesSent += bytesSent;
            }
            else
            {
                // Client disconnected
                return false;
            }
        }

        return true;
    }

    private bool IsSocketConnected(Socket socket)
    {
        // Client socket is closed in case Poll is true and no data is available for peeking
        try
        {
            // Poll(0) does not block, and the peeked byte stays queued for the next ReadSocket.
            if (socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead) && socket.Receive(new byte[1], 1, System.Net.Sockets.SocketFlags.Peek) <= 0)
            {
                return false;
            }
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Client disconnected
            return false;
        }

        return true;
    }

    /// <summary>
    /// Strips the "Command" suffix, so PingCommand becomes Ping. It throws for types that are not
    /// commands or that lack the suffix, which makes server construction fail.
    /// </summary>
    private static string GetCommandName(Type commandType)
    {
        if (!typeof(ICommand).IsAssignableFrom(commandType))
        {
            throw new InvalidOperationException($"Type {commandType.Name} must inherit from {nameof(ICommand)}.");
        }

        if (!commandType.Name.EndsWith(CommandSuffix))
        {
            throw new InvalidOperationException($"Command class name '{commandType.Name}' must end with '{CommandSuffix}'.");
        }

        return commandType.Name[..^CommandSuffix.Length];
    }

    /// <summary>
    /// Reads only the routing fields, which must be top-level JSON strings with exactly these
    /// property names. Returns null if the text is not a JSON object or either field is missing or
    /// not a string, and stops scanning once both are found.
    /// </summary>
    private static (string componentName, string commandName)? GetCommandInfo(string jsonString)
    {
        var error = Json.TryLoadFromJsonString(jsonString, out System.Text.Json.Nodes.JsonObject jsonObject);
        if (error != null)
        {
            return null;
        }

        string componentName = null;
        string commandName = null;

        foreach (var (property, value) in jsonObject)
        {
            switch (property)
            {
                case nameof(ICommand.ComponentName):
                    componentName = value is System.Text.Json.Nodes.JsonValue componentValue && componentValue.TryGetValue<string>(out var componentText) ? componentText : null;
                    break;
                case nameof(ICommand.CommandName):
                    commandName = value is System.Text.Json.Nodes.JsonValue commandValue && commandValue.TryGetValue<string>(out var commandText) ? commandText : null;
                    break;
            }

            if (componentName != null && commandName != null)
            {
                return (componentName, commandName);
            }
        }

        return null;
    }

    private static (string message, byte[] binaryResponse) ErrorResponse(string errorMessage)
    {
        return ResponseToJson(new BaseResponse(errorMessage));
    }

    /// <summary>
    /// Serializing as object uses the runtime type, so properties of derived responses such as
    /// GetComponentListResponse are included. The response's Data becomes the binary part.
    /// </summary>
    private static (string message, byte[] binaryResponse) ResponseToJson(IResponse response)
    {
        return (System.Text.Json.JsonSerializer.Serialize<object>(response, SoftwareCommon.Utilities.Json.DefaultJsonOptions), response.Data);
    }
}
