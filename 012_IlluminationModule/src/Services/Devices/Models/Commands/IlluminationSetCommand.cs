/*
 * Updates a stored illumination settings entry found by name, changing only the values the caller
 * supplied, and can then apply that entry to the device. The writes happen under the entry's own
 * ObjectLock. The device call runs only after that lock is released.
 */
using System.ComponentModel;
using System.Threading;

using IlluminationModule.Services.Devices;
using IlluminationModule.Services.Devices.Models;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    /// <summary>
    /// Command for setting a illumination
    /// </summary>
    internal class IlluminationSetCommand : BaseCommand<IlluminationModuleDevice>
    {
        #region Properties
        // Name of the illumination to save
        public required string Name { get; init; }

        // Optional parameters matching your illumination settings properties
        [DefaultValue(null)]
        public double? TranslationX { get; init; }
        [DefaultValue(null)]
        public double? RotationX { get; init; }
        [DefaultValue(null)]
        public double? TranslationZ { get; init; }
        [DefaultValue(null)]
        public double? RotationZ { get; init; }
        [DefaultValue(false)]
        public bool SetDevice { get; init; }
        #endregion

        #region Methods
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            var settings = source.IlluminationSettings.GetItem(Name);
            // A name with no stored entry ends the command with an error response before anything
            // is locked or changed.
            if (settings == null)
            {
                return new BaseResponse($"Illumination settings '{Name}' does not exist.");
            }
            lock (settings.ObjectLock)
            {
                // Update only the properties that were provided
                if (TranslationX.HasValue)
                {
                    // For example, a command with only TranslationX = 1.5 changes that one value
                    // and leaves RotationX, TranslationZ and RotationZ as they were.
                    settings.TranslationX = TranslationX.Value;
                }

                if (RotationX.HasValue)
                {
                    settings.RotationX = RotationX.Value;
                }

                if (TranslationZ.HasValue)
                {
                    settings.TranslationZ = TranslationZ.Value;
                }

                if (RotationZ.HasValue)
                {
                    settings.RotationZ = RotationZ.Value;
                }
            }
            if (SetDevice)
            {
                // Set receives the name rather than the settings object, and its result goes
                // straight into the response constructor.
                return new BaseResponse(source.Set(Name));
            }
            else
            {
                return new BaseResponse();
            }
        }
        #endregion
    }
}
