/*
 * Reads one named position alignment entry from the device and copies its Name, TranslationZ and
 * Enable into a response. For an unknown name, the error-message constructor builds the response,
 * and its other fields stay at null, 0 and false.
 */
using System.Linq;
using System.Threading;

using IlluminationModule.Services.Devices;
using IlluminationModule.Services.Devices.Models;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    internal class PositionAlignmentGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        #region Properties
        public required string Name { get; init; }
        #endregion

        #region Methods
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            // Retrieve the named position alignment settings from the device.
            var settings = source.PositionAlignmentSettings.GetItem(Name);

            if (settings == null)
            {
                return new PositionAlignmentGetResponse($"Position alignment settings '{Name}' does not exist.");
            }
            // The values are copied under the entry's lock, so all three come from one state and
            // not from a half-finished update.
            lock(settings.ObjectLock)
            {
                return new PositionAlignmentGetResponse()
                {
                    Name = settings.Name,
                    TranslationZ = settings.TranslationZ,
                    Enable = settings.Enable,
                };
            }
        }
        #endregion
    }
}
