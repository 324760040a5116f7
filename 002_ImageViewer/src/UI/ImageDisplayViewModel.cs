using System;
using System.Threading;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageViewer.Models;
using ImageViewer.Models.Core;
using ImageViewer.UI.Main;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI
{
    /// <summary>
    /// The image a display shows, with its metadata and display settings, and the conversions
    /// between its pixels and stage coordinates. Physical offsets follow the stage's convention
    /// (StageXYZDevice.ComputeOffsetBetweenPositions): the stage point that brings an image point
    /// to the image centre is the image's coordinates minus the point's offset.
    /// </summary>
    public class ImageDisplayViewModel : BaseViewModel
    {
        const int ImageTimeoutMS = 2000;

        readonly AppServices _services;

        IImageProvider? _provider;
        DatasetPosition? _position;
        bool _isImageRead;

        ImageMetadata? _metadata;
        byte[]? _image;
        int _contrastMin, _contrastMax;
        ImageColor _color;
        DisplayModes _displayMode = DisplayModes.Image;

        public ImageDisplayViewModel(ImageDisplay display, AppServices services)
        {
            Display = display;
            _services = services;
        }

        public ImageDisplay Display { get; }

        public ViewTransformViewModel ViewTransform { get; } = new();

        public DisplayModes DisplayMode
        {
            get => _displayMode;
            set => SetProperty(ref _displayMode, value);
        }

        /// <summary>
        /// Metadata of the stack the shown image belongs to.
        /// </summary>
        public ImageMetadata? Metadata
        {
            get => _metadata;
            private set => SetProperty(ref _metadata, value);
        }

        /// <summary>
        /// The shown image: 16-bit little-endian pixels, ViewTransform.ImageSize wide and high.
        /// Raised last, once the display settings below match it.
        /// </summary>
        public byte[]? Image
        {
            get => _image;
            private set => SetProperty(ref _image, value);
        }

        public int ContrastMin
        {
            get => _contrastMin;
            private set => SetProperty(ref _contrastMin, value);
        }

        public int ContrastMax
        {
            get => _contrastMax;
            private set => SetProperty(ref _contrastMax, value);
        }

        public ImageColor Color
        {
            get => _color;
            private set => SetProperty(ref _color, value);
        }

        /// <summary>
        /// Reads the image again only when the provider, the display's position or the metadata
        /// object the provider returns for it changed, or when the last read failed.
        /// </summary>
        public void Update()
        {
            IImageProvider? provider = Display.Provider;
            DatasetPosition position = Display.DatasetPosition;
            ImageMetadata? metadata = provider?.GetImageMetadata(position);
            if (_isImageRead && provider == _provider && position == _position && ReferenceEquals(metadata, _metadata))
                return;

            _provider = provider;
            _position = position;
            _isImageRead = false;
            ITask? task = metadata == null ? null : provider!.GetImage(position);
            if (task == null)
                return;

            string taskName = $"ImageDisplay-{Guid.NewGuid()}";
            TaskResult result;
            try
            {
                _services.TaskOrchestrator.AddPendingTask(task, taskName, TaskPriority.High);
                result = _services.TaskOrchestrator.WaitForTask(task.Id, ImageTimeoutMS, CancellationToken.None);
            }
            finally
            {
                _services.TaskOrchestrator.ReleaseTask(task.Id, taskName);
            }

            if (!result.IsSuccessful || result.Data is not byte[] image)
                return;

            _isImageRead = true;
            (ContrastMin, ContrastMax, Color) = Display.GetChannelDisplaySettings(position.Channel, metadata!, image);
            ViewTransform.ImageSize = new Vector2I(metadata!.ImageSize.Width, metadata.ImageSize.Height);
            Metadata = metadata;
            Image = image;
        }

        /// <summary>
        /// Offset of the shown plane from the stack centre, as the stage lays out a stack: plane 1
        /// at the far end. Example: 5 planes of 2 µm give -4 for plane 1, 0 for plane 3 and 4 for
        /// plane 5. Without a Z voxel size (a single plane) the offset is 0.
        /// </summary>
        public double? PlaneToPhysicalZOffset()
        {
            if (Metadata == null || _position == null)
                return null;

            return ((_position.Plane - 1) - (Metadata.ImageSize.Planes - 1) / 2.0) * (Metadata.VoxelZSize ?? 0);
        }

        /// <summary>
        /// Offset of an image point from the image centre, in µm. Example: with 0.5 µm pixels,
        /// pixel (60, 30) of a 100 x 80 image is at (5, -5).
        /// </summary>
        public Vector3D? ImageCoordsToPhysicalOffsets(Tuple<double, double> point)
        {
            double? z = PlaneToPhysicalZOffset();
            if (Metadata == null || z == null)
                return null;

            return new Vector3D((point.Item1 - Metadata.ImageSize.Width / 2.0) * Metadata.VoxelXSize,
                (point.Item2 - Metadata.ImageSize.Height / 2.0) * Metadata.VoxelYSize, z.Value);
        }

        /// <summary>
        /// The image point at a physical offset from the image centre; the reverse of
        /// ImageCoordsToPhysicalOffsets in X and Y.
        /// </summary>
        public Vector2D? PhysicalOffsetToImageCoords(Vector2D offset)
        {
            if (Metadata == null)
                return null;

            return new Vector2D(Metadata.ImageSize.Width / 2.0 + offset.X / Metadata.VoxelXSize,
                Metadata.ImageSize.Height / 2.0 + offset.Y / Metadata.VoxelYSize);
        }

        /// <summary>
        /// The stage coordinates that bring an image point to the image centre, on the shown
        /// plane, as StageXYZDevice.ComputePositionWithOffset applies an offset. Null without a
        /// point or an image, or for a point off the image.
        /// </summary>
        public Vector3D? ImageCoordsToStageCoords(Tuple<double, double>? point)
        {
            if (point == null || Metadata == null)
                return null;

            if (point.Item1 < 0 || point.Item2 < 0 || point.Item1 >= Metadata.ImageSize.Width || point.Item2 >= Metadata.ImageSize.Height)
                return null;

            Vector3D? offset = ImageCoordsToPhysicalOffsets(point);
            if (offset == null)
                return null;

            return new Vector3D(Metadata.Coordinates.X - offset.Value.X, Metadata.Coordinates.Y - offset.Value.Y,
                Metadata.Coordinates.Z - Metadata.ZStackDirection * offset.Value.Z);
        }
    }
}
