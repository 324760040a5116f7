/*
 * Answers a base offsets query by handing the device's BaseOffsets list to an
 * OffsetsBaseGetResponse; the command takes no parameters and makes no checks.
 */
using System.Threading;

using IlluminationModule.Services.Devices;
using IlluminationModule.Services.Devices.Models;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    internal class OffsetBaseGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            return new OffsetsBaseGetResponse()
            {
                OffsetsBase = source.BaseOffsets
            };
        }
    }
}
