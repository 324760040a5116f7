/*
 * Places a photomanipulation region, stored for a saved stage position, onto the displayed image.
 * Update follows a chain of lookups: image metadata position, then stage position, then that
 * position's photomanipulation coordinates, then their region. It caches each item with its
 * ModifiedVersion so it recomputes only on change, then publishes pixel offset, size, step and
 * rotation, plus whether the region lies on the displayed Z plane. PrepareCommands records the
 * mouse position for SetRegionCommand, which assigns or clears a region on the coordinates and
 * then moves them to that point through SetOffset.
 */
using System;
using ImageViewer.UI.Main;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using Photomanipulation;
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using System.Windows;

namespace ImageViewer.UI.PhotomanipulationExtension;

public class PhotomanipulationOverlayViewModel : BaseViewModel
{
    public PhotomanipulationOverlayViewModel(
        ImageDisplayViewModel imageDisplay,
        StageXYZDevice stageXYZDevice,
        PhotomanipulationComponent photomanipulationComponent,
        MicroscopeAppServices services)
    {
        _imageDisplay = imageDisplay;
        _stageXYZDevice = stageXYZDevice;
        _photomanipulationComponent = photomanipulationComponent;

        // Wraps the component's region settings for binding; Update refreshes it at the start of
        // every call.
        RegionSettings = new StandardUserSettingsObservableCollection(photomanipulationComponent.RegionSettings, services);
        SetRegionCommand = new ViewModelCommand(SetRegion);
    }

    private readonly ImageDisplayViewModel _imageDisplay;
    private readonly StageXYZDevice _stageXYZDevice;
    private readonly PhotomanipulationComponent _photomanipulationComponent;

    /// <summary>
    /// Set by PrepareCommands; SetRegion does nothing while it is null.
    /// </summary>
    private Point? _mousePosition;
    private ImageIO.Models.ImageMetadata? _metadata;
    private PositionUserSettings? _position;
    /// <summary>
    /// Each version field pairs with the cached item above it; a mismatch with the item's current
    /// ModifiedVersion means it was edited and forces a recompute.
    /// </summary>
    private int? _positionVersion;
    private PhotomanPositionUserSettings? _photomanCoords;
    private int? _photomanCoordsVersion;
    private RegionUserSettings? _photomanRegion;
    private int? _photomanRegionVersion;

    public StandardUserSettingsObservableCollection RegionSettings { get; }

    /// <summary>
    /// True once the last recompute found a stage position matching the image metadata.
    /// </summary>
    public bool IsPositionDefined => _position is not null;

    private bool _isDefined;
    public bool IsDefined
    {
        get => _isDefined;
        private set
        {
            if (_isDefined == value)
            {
                return;
            }

            SetProperty(nameof(IsDefined), ref _isDefined, value);
        }
    }

    private bool _isActive;
    /// <summary>
    /// Only reassigned when mapping succeeds, so it keeps its last value when IsDefined becomes
    /// false.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (_isActive == value)
            {
                return;
            }

            SetProperty(nameof(IsActive), ref _isActive, value);
        }
    }

    /// <summary>
    /// Region position in image coordinates, as returned by PhysicalOffsetToImageCoords.
    /// </summary>
    private double _offsetX;
    public double OffsetX
    {
        get => _offsetX;
        private set
        {
            if (_offsetX == value)
            {
                return;
            }

            SetProperty(nameof(OffsetX), ref _offsetX, value);
        }
    }

    private double _offsetY;
    public double OffsetY
    {
        get => _offsetY;
        private set
        {
            if (_offsetY == value)
            {
                return;
            }

            SetProperty(nameof(OffsetY), ref _offsetY, value);
        }
    }

    /// <summary>
    /// Region width in image pixels: physical width divided by voxel X size, so 50 / 0.5 gives 100.
    /// </summary>
    private double _width;
    public double Width
    {
        get => _width;
        private set
        {
            if (_width == value)
            {
                return;
            }

            SetProperty(nameof(Width), ref _width, value);
        }
    }

    private double _height;
    public double Height
    {
        get => _height;
        private set
        {
            if (_height == value)
            {
                return;
            }

            SetProperty(nameof(Height), ref _height, value);
        }
    }

    private double _stepSize;
    public double StepSize
    {
        get => _stepSize;
        private set
        {
            if (_stepSize == value)
            {
                return;
            }

            SetProperty(nameof(StepSize), ref _stepSize, value);
        }
    }

    /// <summary>
    /// Stays 0 for the default region type, whatever rotation is stored.
    /// </summary>
    private double _rotation;
    public double Rotation
    {
        get => _rotation;
        private set
        {
            if (_rotation == value)
            {
                return;
            }

            SetProperty(nameof(Rotation), ref _rotation, value);
        }
    }

    /// <summary>
    /// Unlike the other region values, this one has a public setter.
    /// </summary>
    private RegionType _regionType;
    public RegionType RegionType
    {
        get => _regionType;
        set
        {
            if (_regionType == value)
            {
                return;
            }

            SetProperty(nameof(RegionType), ref _regionType, value);
        }
    }

    /// <summary>
    /// Name of the resolved region, or null whenever any lookup in the chain failed.
    /// </summary>
    public string? Region => _photomanRegion?.Name;

    public ViewModelCommand SetRegionCommand { get; }

    /// <summary>
    /// Stores the point that SetRegion later uses; passing null turns the command into a no-op.
    /// </summary>
    public void PrepareCommands(Point? mousePosition)
    {
        _mousePosition = mousePosition;
    }


    /// <summary>
    /// Recomputes only when the metadata reference or a cached item's ModifiedVersion has changed,
    /// or while a lookup is still missing, so calling it often costs little.
    /// </summary>
    public void Update()
    {
        RegionSettings.Update();
        bool updated = false;
        // This is a reference comparison, so a new metadata object triggers a recompute even if
        // its contents are equal.
        if (_imageDisplay.Metadata != _metadata)
        {
            updated = true;
        }

        // A missing region forces a recompute on every call, so the chain is retried until every
        // link resolves.
        if (_photomanRegion == null || _positionVersion != _position?.ModifiedVersion)
        {
            updated = true;
        }

        if (_photomanCoordsVersion != _photomanCoords?.ModifiedVersion)
        {
            updated = true;
        }

        if (_photomanRegionVersion != _photomanRegion?.ModifiedVersion)
        {
            updated = true;
        }

        if (!updated)
        {
            return;
        }

        // Each lookup is keyed by the previous result; a null from one step is passed on as the
        // next key.
        _metadata = _imageDisplay.Metadata;
        _position = _stageXYZDevice.PositionSettings.GetItem(_metadata?.Position);
        _positionVersion = _position?.ModifiedVersion;
        _photomanCoords = _photomanipulationComponent.PositionCoordinatesSettings.GetItem(_position?.Name);
        _photomanCoordsVersion = _photomanCoords?.ModifiedVersion;
        _photomanRegion = _photomanipulationComponent.RegionSettings.GetItem(_photomanCoords?.Region);
        _photomanRegionVersion = _photomanRegion?.ModifiedVersion;

        // Raised on every recompute, even if the values are unchanged.
        OnPropertyChanged(nameof(IsPositionDefined));
        OnPropertyChanged(nameof(Region));

        if (_metadata?.Coordinates != null && _position != null && _photomanCoords != null && _photomanRegion != null)
        {
            // Computes the stage offset between where the image was taken and the saved position;
            // it is added to the stored photomanipulation offsets below.
            _stageXYZDevice.ComputeOffsetBetweenPositions(
                _metadata.Coordinates.X, _metadata.Coordinates.Y, _metadata.Coordinates.Z,
                _position.PositionX, _position.PositionY, _position.PositionZ,
                out double offsetX, out double offsetY, out double offsetZ);

            var coords =
                _imageDisplay.PhysicalOffsetToImageCoords(
                    (Vector2D)(_photomanCoords.OffsetX + offsetX, _photomanCoords.OffsetY + offsetY));

            // Physical Z offset of the displayed plane; null when it cannot be determined, which
            // leaves IsDefined false.
            double? imagePlaneZ =
                _imageDisplay.PlaneToPhysicalZOffset();
            if (coords != null && imagePlaneZ != null)
            {
                // For example, with the plane at 3.0 and a stored Z of 2.2 plus an offset of 0.5,
                // deltaZ is 0.3. A VoxelZSize of 1.0 gives a threshold of 0.5, so the region is
                // active.
                double deltaZ = Math.Abs(imagePlaneZ.Value - (_photomanCoords.OffsetZ + offsetZ));
                if (_metadata.VoxelZSize == null)
                {
                    IsActive = deltaZ <
                               1;
                }
                else
                {
                    IsActive = deltaZ <
                               (_metadata.VoxelZSize.Value / 2);
                }

                double rotation = 0;
                // Only non-default region types use the stored rotation.
                if (_photomanRegion.Type != default(RegionType))
                {
                    rotation = _photomanRegion.Rotation;
                }

                IsDefined = true;
                OffsetX = coords.Value.X;
                OffsetY = coords.Value.Y;
                Width = _photomanRegion.Width / _metadata.VoxelXSize;
                Height = _photomanRegion.Height / _metadata.VoxelYSize;
                StepSize = _photomanRegion.StepSize /
                           _metadata.VoxelYSize; // assumes VoxelXSize and VoxelYSize are the same
                Rotation = rotation;
                RegionType = _photomanRegion.Type;

                return;
            }
        }

        // Reached when any lookup, the coordinate mapping or the plane mapping failed; the other
        // region values keep their previous contents.
        IsDefined = false;
    }

    /// <summary>
    /// Inverse of Update's mapping: it converts an image point to a physical offset, subtracts the
    /// stage offset and stores the result. It needs metadata coordinates, a position and
    /// photomanipulation coordinates, but no region.
    /// </summary>
    public void SetOffset(double mouseX, double mouseY)
    {
        if (_metadata?.Coordinates != null && _position != null && _photomanCoords != null)
        {
            _stageXYZDevice.ComputeOffsetBetweenPositions(
                _metadata.Coordinates.X, _metadata.Coordinates.Y, _metadata.Coordinates.Z,
                _position.PositionX, _position.PositionY, _position.PositionZ,
                out double offsetX, out double offsetY, out double offsetZ);
            var physaclOffset = _imageDisplay.ImageCoordsToPhysicalOffsets(Tuple.Create(mouseX, mouseY));
            // A point that cannot be mapped leaves the stored offsets unchanged.
            if (physaclOffset == null)
            {
                return;
            }

            // Rounded to one decimal; for example, 12.345 minus a stage offset of 2.0 stores 10.3.
            _photomanCoords.OffsetX = Math.Round(physaclOffset.Value.X - offsetX, 1);
            _photomanCoords.OffsetY = Math.Round(physaclOffset.Value.Y - offsetY, 1);
            _photomanCoords.OffsetZ = Math.Round(physaclOffset.Value.Z - offsetZ, 1);
        }
    }

    private void SetRegion(object parameter)
    {
        if (_mousePosition == null)
        {
            return;
        }

        var region = parameter as string;
        // Choosing the current region again clears it; any other value replaces it, and a
        // non-string parameter becomes null.
        if (_photomanCoords!.Region == region)
        {
            _photomanCoords.Region = null;
        }
        else
        {
            _photomanCoords.Region = region;
        }

        // After the region changes, the coordinates are moved to the point where the menu was
        // opened.
        SetOffset(_mousePosition.Value.X, _mousePosition.Value.Y);
    }
}
