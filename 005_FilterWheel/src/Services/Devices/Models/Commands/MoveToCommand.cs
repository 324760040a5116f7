using System.Threading;
using System.ComponentModel;
using FilterWheel.Models;
using MicroscopeCommon.Models.Commands;

namespace FilterWheel.Services.Devices.Models.Commands
{
    /// <summary>
    /// Moves to a numbered slot directly. It bypasses named filters, so CurrentFilter is kept
    /// only when the wheel stays at its slot.
    /// </summary>
    internal class MoveToCommand : BaseCommand<FilterWheelDevice>
    {
        public required int Position { get; init; }

        [DefaultValue(false)]
        public bool Force { get; init; }

        public override IResponse Apply(FilterWheelDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.MoveTo(Position, Force));
        }
    }
}
