/*
 * Describes a filter wheel's component configuration, read from JSON where SetMode and
 * PanelLocation are written as enum names rather than numbers. ValidateSettings returns an error
 * message or null. The copy constructor, PrintMembers, GetHashCode and Equals each cover all four
 * added members on top of the base record's members, so any new property must be added to all
 * four.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;
using MicroscopeCommon.Models.Settings;
using FilterWheel.Services.Devices;
using MicroscopeCommon.Services.Devices;

namespace FilterWheel.Models
{
    /// <summary>
    /// Which panel the wheel belongs to; JSON gives it by name, e.g. "Emission1".
    /// </summary>
    public enum FilterWheelPanelLocation
    {
        Illumination,
        Emission1,
        Emission2
    }

    public record FilterWheelComponentSettings : BaseComponentSettings<FilterWheelComponent>
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public required SetMode SetMode { get; init; }

        [DefaultValue(null)]
        public string? SetLabel { get; init; }

        [DefaultValue(null)]
        public string? SetLinkedDevice { get; init; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public required FilterWheelPanelLocation PanelLocation { get; init; }


        public string? ValidateSettings()
        {
            // A label is required for every mode other than None; SetLinkedDevice is not checked.
            if (SetMode != SetMode.None &&
                SetLabel == null)
                return "SetLabel must be provided unless SetMode is set to None.";

            return null;
        }

        [SetsRequiredMembers]
        protected FilterWheelComponentSettings(FilterWheelComponentSettings original) : base(original)
        {
            SetMode = original.SetMode;
            SetLabel = original.SetLabel;
            SetLinkedDevice = original.SetLinkedDevice;
            PanelLocation = original.PanelLocation;
        }
        public FilterWheelComponentSettings() { }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(FilterWheelComponentSettings));
            builder.Append($" {{ ");
            // PrintMembers returns true here, so the output reads like
            // "FilterWheelComponentSettings { ..., PanelLocation = Illumination }".
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append($"{nameof(SetMode)} = {SetMode.ToString()}, ");
            builder.Append($"{nameof(SetLabel)} = {SetLabel}, ");
            builder.Append($"{nameof(SetLinkedDevice)} = {SetLinkedDevice}, ");
            builder.Append($"{nameof(PanelLocation)} = {PanelLocation.ToString()}");

            return true;
        }

        public override int GetHashCode()
        {
            // Folds the base hash and each member's hash with the multiplier -1521134295;
            // unchecked lets the products wrap instead of throwing on overflow.
            return unchecked((((((((base.GetHashCode() * -1521134295) + EqualityComparer<SetMode>.Default.GetHashCode(SetMode)) * -1521134295) + EqualityComparer<string?>.Default.GetHashCode(SetLabel)) * -1521134295) + EqualityComparer<string?>.Default.GetHashCode(SetLinkedDevice)) * -1521134295) + EqualityComparer<FilterWheelPanelLocation>.Default.GetHashCode(PanelLocation));
        }

        public virtual bool Equals(FilterWheelComponentSettings? other)
        {
            // Equal only when the base record's members and all four added members match.
            return (ReferenceEquals(this, other))
                  || (base.Equals(other)
                    && EqualityComparer<SetMode>.Default.Equals(SetMode, other.SetMode)
                    && EqualityComparer<string?>.Default.Equals(SetLabel, other.SetLabel)
                    && EqualityComparer<string?>.Default.Equals(SetLinkedDevice, other.SetLinkedDevice)
                    && EqualityComparer<FilterWheelPanelLocation>.Default.Equals(PanelLocation, other.PanelLocation));
        }
    }
}
