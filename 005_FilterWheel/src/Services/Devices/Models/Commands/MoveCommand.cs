/*
 * Command that moves the device to the named filter through its Move call, with Force defaulting
 * to false, and returns the task result wrapped in a BaseResponse.
 */
using System.ComponentModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace FilterWheel.Services.Devices.Models.Commands
{
    internal class MoveCommand : BaseCommand<FilterWheelDevice>
    {
        public required string FilterName { get; init; }

        [DefaultValue(false)]
        public bool Force { get; init; }


        public override IResponse Apply(FilterWheelDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.Move(FilterName, Force));
        }
    }
}
