/*
 * Command that disconnects the target device and wraps the result of its Disconnect in a
 * BaseResponse, ignoring the cancellation token.
 */
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings;
using System.Threading;

namespace MicroscopeCommon.Services.Devices.Commands
{
    /// <summary>
    /// Disconnects the device.
    /// </summary>
    internal class DisconnectCommand : BaseCommand<IDevice>
    {
        public override IResponse Apply(IDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.Disconnect());
        }
    }
}
