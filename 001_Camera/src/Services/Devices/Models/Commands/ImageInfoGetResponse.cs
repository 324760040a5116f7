using MicroscopeCommon.Models.Commands;

namespace Camera.Services.Devices.Models.Commands
{
    internal record class ImageInfoGetResponse : BaseResponse
    {
        /// <summary>
        /// Tells the compiler this constructor sets every required member, so callers may skip an
        /// initializer. A required property added later must also be assigned here, because the
        /// compiler stops flagging it.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public ImageInfoGetResponse(string? errorMessage = null) : base(errorMessage)
        {
            // A response built only from an error message carries these zero and null values. An
            // object initializer can still replace them through the init setters.
            Width = 0;
            Height = 0;
            Planes = 0;
            Channels = 0;
            Views = 0;
            Position = null;
            Settings = null;
            TimePoint = null;
            VoxelX = null;
            VoxelY = null;
            VoxelZ = null;
            // This is not nullable, so it defaults to 0 rather than null like the voxel sizes.
            NumericalAperture = 0;
        }

        /// <summary>
        /// Image width
        /// </summary>
        public required int Width { get; init; }
        /// <summary>
        /// Image height
        /// </summary>
        public required int Height { get; init; }
        /// <summary>
        /// Plane count (Z steps)
        /// </summary>
        public required int Planes { get; init; }
        /// <summary>
        /// Channel count
        /// </summary>
        public required int Channels { get; init; }
        /// <summary>
        /// Stage position count (x,y space)
        /// </summary>
        public required int Views { get; init; }
        /// <summary>
        /// Position count (x,y space) lowest value, highest value
        /// </summary>
        public required string? Position { get; init; }
        /// <summary>
        /// Last channel button pressed (name of light source)
        /// </summary>
        public required string? Settings { get; init; }

        /// <summary>
        /// Gets or sets the number of timepoint.
        /// </summary>
        public required int? TimePoint { get; init; }
        /// <summary>
        /// Gets or sets voxel X
        /// </summary>
        public required double? VoxelX { get; init; }
        /// <summary>
        /// Gets or sets voxel Y
        /// </summary>
        public required double? VoxelY { get; init; }
        /// <summary>
        /// Gets or sets voxel Z
        /// </summary>
        public required double? VoxelZ { get; init; }
        /// <summary>
        /// Gets or sets numerical aperture
        /// </summary>
        public required double NumericalAperture { get; init; }
    }
}
