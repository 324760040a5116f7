/*
 * Stores one named filter's wheel slot as a user settings item, starting at slot 1, with Position
 * read and written through the base property helpers.
 */
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;

namespace FilterWheel.Models
{
    public class FilterUserSettings : UserSettingsItem
    {
        private int _position;

        [SetsRequiredMembers]
        public FilterUserSettings(string name) : base(name)
        {
            Position = 1;
        }

        public required int Position
        { 
            get => GetProperty(ref _position); 
            set => SetProperty(ref _position, value); 
        }

        public override object Clone()
        {
            lock (ObjectLock)
            {
                // Copies ModifiedVersion so the clone's version matches its source.
                return new FilterUserSettings(Name)
                {
                    Position = Position,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
