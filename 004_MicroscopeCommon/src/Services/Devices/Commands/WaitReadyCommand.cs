using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings;
using System.Threading;

namespace MicroscopeCommon.Services.Devices.Commands
{
    /// <summary>
    /// Waits until the device is ready.
    /// </summary>
    internal class WaitReadyCommand : BaseCommand<IDevice>
    {
        public override IResponse Apply(IDevice source, CancellationToken ct)
        {
            // Timeout.Infinite waits with no time limit, and the cancellation token is not passed on.
            return new BaseResponse(source.WaitReady(Timeout.Infinite));
        }
    }
}
