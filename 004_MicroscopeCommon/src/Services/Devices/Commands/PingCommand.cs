using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings;
using System.Threading;

namespace MicroscopeCommon.Services.Devices.Commands
{
    /// <summary>
    /// Checks if the device is connected and responsive.
    /// </summary>
    internal class PingCommand : BaseCommand<IDevice>
    {
        /// <summary>
        /// Wraps the result of IDevice.Ping in a response. The cancellation token is not used.
        /// </summary>
        public override IResponse Apply(IDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.Ping());
        }
    }
}
