/*
 * Holds a photomanipulation component's settings as an immutable record: the required scanner base
 * offsets and stage name, an external-laser flag, and internal and external X/Y offsets whose
 * DefaultValue attributes declare false or zero.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace Photomanipulation.Models.Settings
{
    public record PhotomanipulationComponentSettings : BaseComponentSettings<PhotomanipulationComponent>
    {
        public required BaseOffsets BaseOffsetsInternal { get; init; }
        public required string StageXYZName { get; init; }
        
        [DefaultValue(false)]
        public bool ExternalLaser { get; init; }
        
        [DefaultValue(0)]
        public double InternalOffsetX { get; init; }
        
        [DefaultValue(0)]
        public double InternalOffsetY { get; init; }
        
        [DefaultValue(0)]
        public double ExternalOffsetX { get; init; }
        
        [DefaultValue(0)]
        public double ExternalOffsetY { get; init; }
    }
}
