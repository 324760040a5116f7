using System.Collections.Immutable;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;

namespace StageXYZ.Services.Devices.Models
{
    /// <summary>
    /// This record represents settings specific to objective lenses used in StageXYZ device.
    /// </summary>
    public record StageXYZDeviceObjectiveSettings : MicroscopeCommon.Models.Settings.IObjectiveSettings
    {
        /// <summary>
        /// The list of valid X positions.
        /// </summary>
        public required IImmutableList<double> PositionXLimit { get; init; }
        
        /// <summary>
        /// The list of valid Y positions.
        /// </summary>
        public required IImmutableList<double> PositionYLimit { get; init; }

        /// <summary>
        /// The list of valid Z positions.
        /// </summary>
        public required IImmutableList<double> PositionZLimit { get; init; }
        
        /// <summary>
        /// The z-stack direction; 1 for normal direction, -1 for the reverse direction.
        /// </summary>
        public required int StackDirection { get; init; }
    }

    /// <summary>
    /// This class represents user settings specific to StageXYZ device.
    /// </summary>
    public class StageXYZDeviceUserSettings : BaseUserSettings
    {
        /// <summary>
        /// Backing field for MinTileOverlap; it is only read and written through GetProperty and
        /// SetProperty below.
        /// </summary>
        private double _minTileOverlap;
        
        /// <summary>
        /// Specifies the minimum overlapping region between the processed tiles of automatic focusing.
        /// </summary>
        public required double MinTileOverlap
        {
            get => GetProperty(ref _minTileOverlap);
            set => SetProperty(ref _minTileOverlap, value);
        }
        
        /// <summary>
        /// Both values are read inside one lock on ObjectLock, so the copy takes them together. Any
        /// property added to this class must also be copied here, or clones will lose it.
        /// </summary>
        public override object Clone()
        {
            lock (ObjectLock)
                return new StageXYZDeviceUserSettings
                {
                    MinTileOverlap = MinTileOverlap,
                    ModifiedVersion = ModifiedVersion
                };
        }
    }
}
