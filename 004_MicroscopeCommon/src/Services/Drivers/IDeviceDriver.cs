/*
 * Low-level driver contract: initialize, connect, disconnect, ping and update, each returning a
 * string, plus a connection flag.
 */
namespace MicroscopeCommon.Services.Drivers;

public interface IDeviceDriver
{
  bool IsConnected { get; }

  string Initialize(string name, MicroscopeAppServices services);

  string Connect();

  string Disconnect();

  string Ping();

  string Update();
}
