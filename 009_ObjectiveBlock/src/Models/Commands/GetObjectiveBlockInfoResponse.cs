/*
 * Carries the objective block's description (block and objective names, immersion, view options,
 * magnifications, numerical aperture, medium and refractive index) as a response whose optional
 * error message goes to BaseResponse. The constructor fills every required property with a
 * placeholder, so an error reply needs only the message, while a normal reply overrides these
 * values in an object initializer.
 */
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Extensions.Result;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace ObjectiveBlock.Models.Commands
{
    public record GetObjectiveBlockInfoResponse : BaseResponse
    {
        /// <summary>
        /// Marks the constructor as setting all required members, so callers can write new
        /// GetObjectiveBlockInfoResponse(error) without the compiler demanding an initializer for
        /// each property.
        /// </summary>
        [SetsRequiredMembers]
        public GetObjectiveBlockInfoResponse(string? errorMessage = null) : base(errorMessage)
        {
            // Initialize properties with default values to avoid compiler warnings.
            ObjectiveBlock = string.Empty;
            Objective = string.Empty;
            IsMultiImmersion = false;
            Views = ViewOptions.View1;
            IlluminationMagnification = 0.0;
            DetectionMagnification = 0.0;
            DetectionNumericalAperture = 0.0;
            ImmersionMedium = string.Empty;
            RefractiveIndex = 0.0;
        }

        public required string ObjectiveBlock { get; init; }
        public required string Objective { get; init; }
        public required bool IsMultiImmersion { get; init; }
        /// <summary>
        /// Serializes Views as its enum member name, for example "View1", rather than as a number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public required ViewOptions Views { get; init; }
        public required double IlluminationMagnification { get; init; }
        public required double DetectionMagnification { get; init; }
        public required double DetectionNumericalAperture { get; init; }
        public required string ImmersionMedium { get; init; }
        public required double RefractiveIndex { get; init; }
    }
}
