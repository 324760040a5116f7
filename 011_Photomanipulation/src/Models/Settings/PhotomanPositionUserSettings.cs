/*
 * Stores a named user setting made of X, Y and Z offsets plus a region string, with every property
 * read and written through the base class's GetProperty and SetProperty helpers. Clone copies the
 * values and ModifiedVersion into a new instance while holding the base ObjectLock, so the copy
 * reads them as one consistent set.
 */
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;

namespace Photomanipulation.Models.Settings
{
    public class PhotomanPositionUserSettings : UserSettingsItem
    {
        private double _offsetX;
        private double _offsetY;
        private double _offsetZ;
        private string _region;

        /// <summary>
        /// The attribute lets callers use this constructor without an object initializer, because
        /// it assigns every required member itself: offsets start at zero and Region at an empty
        /// string.
        /// </summary>
        [SetsRequiredMembers]
        public PhotomanPositionUserSettings(string name) : base(name)
        {
            OffsetX = 0;
            OffsetY = 0;
            OffsetZ = 0;
            Region = "";
        }

        public required double OffsetX
        {
            get => GetProperty(ref _offsetX);
            set => SetProperty(ref _offsetX, value);
        }

        public required double OffsetY
        {
            get => GetProperty(ref _offsetY);
            set => SetProperty(ref _offsetY, value);
        }

        public required double OffsetZ
        {
            get => GetProperty(ref _offsetZ);
            set => SetProperty(ref _offsetZ, value);
        }

        public required string Region
        {
            get => GetProperty(ref _region);
            set => SetProperty(ref _region, value);
        }

        public override object Clone()
        {
            lock (ObjectLock)
            {
                return new PhotomanPositionUserSettings(Name)
                {
                    OffsetX = OffsetX,
                    OffsetY = OffsetY,
                    OffsetZ = OffsetZ,
                    Region = Region,
                    ModifiedVersion = ModifiedVersion,
                };
            }
        }
    }
}
