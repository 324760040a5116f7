/*
 * Command that changes an existing named position alignment settings item on the device. It looks
 * the item up and then sets only the values the caller supplied. Any value left null keeps its
 * current setting.
 */
using System.CodeDom.Compiler;
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands;

internal class PositionAlignmentSetCommand : BaseCommand<IlluminationModuleDevice>
{
    public PositionAlignmentSetCommand( ) : base( ) { }


    public required string Name { get; init; }

    [DefaultValue(null)]
    public double? TranslationZ { get; init; }

    [DefaultValue(null)]
    public bool? Enable { get; init; }

    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
	    var settings = source.PositionAlignmentSettings.GetItem(Name);

        // An unknown name gives back a response with an error message and changes nothing.
        if (settings == null)
        {
            return new BaseResponse($"Position alignment settings '{Name}' does not exist.");
        }

        // Both changes are made under the item's lock, so other code that takes the lock sees both
        // or neither.
        lock (settings.ObjectLock)
        {
            if (TranslationZ.HasValue)
            {
                settings.TranslationZ = TranslationZ.Value;
            }

            if (Enable.HasValue)
            {
                settings.Enable = Enable.Value;
            }
        }

        return new BaseResponse();
    }
}
