/*
 * Serializable settings for an illumination module component: two lists of scanner offsets, base
 * offsets per branch, the names of the stage and objective block it refers to, an optional set
 * mode with its label and linked device, and a panel location. The two enum properties are read
 * and written as their names rather than numbers. ValidateSettings checks the one rule that links
 * fields.
 */
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Devices;

namespace IlluminationModule.Models.Settings;

public record IlluminationModuleComponentSettings : BaseComponentSettings<IlluminationModuleComponent>
{
    /// <summary>
    /// Default object constructor used by serializer.
    /// </summary>
    public IlluminationModuleComponentSettings()
    {
	    // The collections start empty, so a document that leaves them out gives empty lists rather
	    // than null.
	    Scanner1Offsets = ImmutableList<double>.Empty;
	    Scanner2Offsets = ImmutableList<double>.Empty;
	    BaseOffsets = ImmutableList<BaseOffsets>.Empty;
    }

    [DefaultValue(new double[] { })]
    public IImmutableList<double> Scanner1Offsets { get; init; }

    [DefaultValue(new double[] { })]
    public IImmutableList<double> Scanner2Offsets { get; init; }

    public IImmutableList<BaseOffsets> BaseOffsets { get; init; }

    public required string StageXYZName { get; init; }

    public required string ObjectiveBlockName { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required SetMode SetMode { get; init; }

    [DefaultValue(null)]
    public string SetLabel { get; init; }

    [DefaultValue(null)]
    public string SetLinkedDevice { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required IlluminationModulePanelLocation PanelLocation { get; init; }

    public string ValidateSettings()
    {
        // A missing label is an error only when a set mode other than None is chosen. With None
        // the label may stay null.
        if (SetMode != SetMode.None && SetLabel == null)
            return "SetLabel must be provided unless SetMode is set to None.";

        // A null result means the settings passed the check. Otherwise the result is the error
        // message.
        return null;
    }
}
