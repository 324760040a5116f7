/*
 * Command that connects the target device and wraps the DeviceTaskResult from Connect in a
 * BaseResponse; the cancellation token is ignored.
 */
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings;
using System.Threading;

namespace MicroscopeCommon.Services.Devices.Commands
{
    /// <summary>
    /// Connects the device.
    /// </summary>
    internal class ConnectCommand : BaseCommand<IDevice>
    {
        public override IResponse Apply(IDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.Connect());
        }
    }
}
