/*
 * Lets the user define a rectangular XY scan range by marking stage positions as edge or corner
 * markers, and keeps the range, its displayed size and its tiling in step with those markers.
 * Every change to the marker collection recomputes the range extents, reclassifies each marker by
 * which extremes it sits on, re-evaluates what kind of marker the current stage position would
 * set, and revalidates. Update polls the device and caches stage position, camera frame size and
 * minimum tile overlap. A linked center editor receives the markers' midpoint, and edits to that
 * center shift all markers. Saving stores markers relative to the center, with axes bound to a
 * range extreme left null, and loading rebuilds them from center ± half range.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Collections.Specialized;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Math;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings.RangeMarkers;
using StageXYZ.Utilities;
using SoftwareCommon.UI.Core;

namespace StageXYZ.UI.PositionSettings;

public class RangeXYEditorViewModel : BaseEditionViewModel<PositionUserSettings>
{
    private readonly StageXYZDevice _stageXYZDevice;

    /// <summary>
    /// Starts at -1 so the first Update call always reads the device state.
    /// </summary>
    private int _stageXYZDeviceModifiedVersion = -1;

    /// <summary>
    /// Stage position last used to decide the current marker type. It is only replaced when the
    /// stage moves more than MinXYDistance on X or Y, or when either position is null.
    /// </summary>
    private Tuple<double, double, double>? _stagePosition;

    /// <summary>
    /// Which existing markers a newly set marker replaces. Setting a corner also drops its two
    /// adjacent edges, so setting TopLeft removes any TopLeft, Left and Top markers. GridEdge and
    /// GridInvalid have no entry, so setting them removes nothing.
    /// </summary>
    private static readonly Dictionary<RangeMarkerSetterType, List<RangeMarkerType>> MarkersToRemoveAtSet = new()
    {
        {
            RangeMarkerSetterType.GridLeft,
            [RangeMarkerType.GridLeft]
        },
        {
            RangeMarkerSetterType.GridRight,
            [RangeMarkerType.GridRight]
        },
        {
            RangeMarkerSetterType.GridTop,
            [RangeMarkerType.GridTop]
        },
        {
            RangeMarkerSetterType.GridBottom,
            [RangeMarkerType.GridBottom]
        },
        {
            RangeMarkerSetterType.GridTopLeft,
            [
                RangeMarkerType.GridTopLeft, RangeMarkerType.GridLeft, RangeMarkerType.GridTop
            ]
        },
        {
            RangeMarkerSetterType.GridBottomLeft,
            [
                RangeMarkerType.GridBottomLeft, RangeMarkerType.GridLeft,
                RangeMarkerType.GridBottom
            ]
        },
        {
            RangeMarkerSetterType.GridTopRight,
            [
                RangeMarkerType.GridTopRight, RangeMarkerType.GridRight,
                RangeMarkerType.GridTop
            ]
        },
        {
            RangeMarkerSetterType.GridBottomRight,
            [
                RangeMarkerType.GridBottomRight, RangeMarkerType.GridRight,
                RangeMarkerType.GridBottom
            ]
        }
    };

    /// <summary>
    /// Maps screen-side marker types to the saved extreme types: left is the maximum X and top is
    /// the minimum Y, so GridTopLeft becomes MaxXMinY. SaveToModel looks every marker up here, so
    /// each saved marker must carry one of these eight types.
    /// </summary>
    private static readonly Dictionary<RangeMarkerType, RangeXYMarker.RangeXYMarkerType> MarkerTypeToRangeXYMarkerType =
        new()
        {
            {
                RangeMarkerType.GridLeft,
                RangeXYMarker.RangeXYMarkerType.MaxX
            },
            {
                RangeMarkerType.GridTopLeft,
                RangeXYMarker.RangeXYMarkerType.MaxXMinY
            },
            {
                RangeMarkerType.GridTop,
                RangeXYMarker.RangeXYMarkerType.MinY
            },
            {
                RangeMarkerType.GridTopRight,
                RangeXYMarker.RangeXYMarkerType.MinXMinY
            },
            {
                RangeMarkerType.GridRight,
                RangeXYMarker.RangeXYMarkerType.MinX
            },
            {
                RangeMarkerType.GridBottomRight,
                RangeXYMarker.RangeXYMarkerType.MinXMaxY
            },
            {
                RangeMarkerType.GridBottom,
                RangeXYMarker.RangeXYMarkerType.MaxY
            },
            {
                RangeMarkerType.GridBottomLeft,
                RangeXYMarker.RangeXYMarkerType.MaxXMaxY
            }
        };

    /// <summary>
    /// Diagonal pairs used by ClearRedundantMarkers: two opposite corners fully define the
    /// rectangle.
    /// </summary>
    private static readonly Dictionary<RangeMarkerType, RangeMarkerType> OppositeCorners = new()
    {
        { RangeMarkerType.GridTopLeft, RangeMarkerType.GridBottomRight },
        { RangeMarkerType.GridTopRight, RangeMarkerType.GridBottomLeft },
        { RangeMarkerType.GridBottomLeft, RangeMarkerType.GridTopRight },
        { RangeMarkerType.GridBottomRight, RangeMarkerType.GridTopLeft },
    };

    /// <summary>
    /// The two edge types that each corner already covers.
    /// </summary>
    private static readonly Dictionary<RangeMarkerType, List<RangeMarkerType>> CornerToSingleEdge = new()
    {
        {
            RangeMarkerType.GridTopLeft,
            [RangeMarkerType.GridLeft, RangeMarkerType.GridTop]
        },
        {
            RangeMarkerType.GridTopRight,
            [RangeMarkerType.GridRight, RangeMarkerType.GridTop]
        },
        {
            RangeMarkerType.GridBottomLeft,
            [RangeMarkerType.GridLeft, RangeMarkerType.GridBottom]
        },
        {
            RangeMarkerType.GridBottomRight,
            [RangeMarkerType.GridRight, RangeMarkerType.GridBottom]
        }
    };

    public RangeXYEditorViewModel(PositionUserSettings model, StageXYZDevice stageXYZDevice) : base(model)
    {
        _stageXYZDevice = stageXYZDevice;

        MoveToMarkerCommand = new ViewModelCommand(MoveToMarker);
        RemoveMarkerCommand = new ViewModelCommand(RemoveMarker);
        ClearMarkersCommand = new ViewModelCommand(ClearMarkers);
        MarkRangeXYCommand = new ViewModelCommand(MarkRangeXY);

        // Registers the validator for the marker collection, tied to SaveCommand, and subscribes
        // the collection handler that drives every recomputation.
        RegisterProperty(nameof(RangeXYMarkersEdit), ValidateRangeXYMarkersEdit, [SaveCommand]);
        RangeXYMarkersEdit.CollectionChanged += RangeXYMarkersEditOnCollectionChanged;
    }

    private CenterXYZEditorViewModel _centerXYZEditor = null!;

    public CenterXYZEditorViewModel CenterXYZEditor
    {
        get => _centerXYZEditor;
        // Can only be assigned once, because the setter subscribes to the editor's change events.
        // Until it is assigned, UpdateRangeXYEdit cannot write the center outside of loading.
        set
        {
            if (_centerXYZEditor is not null) throw new InvalidOperationException("The center XYZ editor is already set.");
            _centerXYZEditor = value;
            _centerXYZEditor.PropertyChanged += CenterXYZEditorOnPropertyChanged;
        }
    }

    private double _minTileOverlap;

    private int _cameraAOIWidth;

    private int _cameraAOIHeight;

    private double? _cameraVoxelXYSize;

    private Tuple<int, int>? _tileCount;

    private Tuple<double, double>? _tileOverlapXY;

    private const string NotMeasuredText = "Not measured";

    private const string MeasuringText = "1 marker left...";

    private const string MissingCameraInfoText = "Missing medium";

    private const string RangeUnit = "µm";

    /// <summary>
    /// Tolerance on X and Y. Below it, two positions count as the same spot, both when polling the
    /// stage and when refusing to mark near an existing marker.
    /// </summary>
    private const double MinXYDistance = 1.0D;

    private IImmutableList<double>? _rangeXY;

    /// <summary>
    /// Range last stored in the model, refreshed by OnModelChanged. An equal non-null sequence is
    /// skipped so no change is raised.
    /// </summary>
    public IImmutableList<double>? RangeXY
    {
        get => _rangeXY;
        private set
        {
            if (value is not null && _rangeXY?.SequenceEqual(value) == true) return;
            SetProperty(ref _rangeXY, value);
        }
    }

    private IImmutableList<double>? _rangeXYEdit;

    /// <summary>
    /// Width and height of the marker extents (max minus min). The setter also refreshes both size
    /// texts and the tile info, because they all derive from this value.
    /// </summary>
    public IImmutableList<double>? RangeXYEdit
    {
        get => _rangeXYEdit;
        private set
        {
            if (value is not null && _rangeXYEdit?.SequenceEqual(value) == true) return;
            SetProperty(ref _rangeXYEdit, value);
            OnPropertyChanged(nameof(RangeXYEditDisplay));
            OnPropertyChanged(nameof(RangeXYEditDisplayApprox));
            UpdateTilesInfo();
        }
    }

    /// <summary>
    /// Adds one camera frame (AOI pixels × voxel size) to the marker extents. For example, a 100
    /// range with AOI width 2048 and voxel size 0.1 gives 100 + 204.8, shown as "304.8". With no
    /// range yet, it shows one text for zero markers and another for a single marker.
    /// </summary>
    public string RangeXYEditDisplay
    {
        get
        {
            if (_rangeXYEdit is null) return RangeXYMarkersEdit.Count == 0 ? NotMeasuredText : MeasuringText;
            if (_cameraVoxelXYSize is null) return MissingCameraInfoText;
            var rangeWidth = _rangeXYEdit[0] + _cameraAOIWidth * _cameraVoxelXYSize.Value;
            var rangeHeight = _rangeXYEdit[1] + _cameraAOIHeight * _cameraVoxelXYSize.Value;
            return $"{rangeWidth:0.###} x {rangeHeight:0.###}{RangeUnit}";
        }
    }

    /// <summary>
    /// Same sum as RangeXYEditDisplay, rounded to whole units, so 304.8 shows as "305".
    /// </summary>
    public string RangeXYEditDisplayApprox
    {
        get
        {
            if (_rangeXYEdit is null) return RangeXYMarkersEdit.Count == 0 ? NotMeasuredText : MeasuringText;
            if (_cameraVoxelXYSize is null) return MissingCameraInfoText;
            var rangeWidth = _rangeXYEdit[0] + _cameraAOIWidth * _cameraVoxelXYSize.Value;
            var rangeHeight = _rangeXYEdit[1] + _cameraAOIHeight * _cameraVoxelXYSize.Value;
            return $"{rangeWidth:0} x {rangeHeight:0}{RangeUnit}";
        }
    }

    public string TileXYEditDisplay
    {
        get
        {
            if (_rangeXYEdit is null) return "No tiling";
            if (_cameraVoxelXYSize is null) return MissingCameraInfoText;
            // The null-forgiving access holds because UpdateTilesInfo sets _tileCount whenever
            // both _rangeXYEdit and _cameraVoxelXYSize are non-null. Both are only assigned on
            // paths that call UpdateTilesInfo.
            return $"{_tileCount!.Item1} x {_tileCount!.Item2}";
        }
    }

    /// <summary>
    /// Null rather than a placeholder text when there is no range or camera voxel size. It relies
    /// on _tileOverlapXY being set by UpdateTilesInfo, like TileXYEditDisplay.
    /// </summary>
    public string? TileOverlapXYEditDisplay => _rangeXYEdit is null || _cameraVoxelXYSize is null
        ? null
        : $"{_tileOverlapXY!.Item1:0.#} x {_tileOverlapXY!.Item2:0.#}%";

    public ObservableCollection<RangeMarkerViewModel> RangeXYMarkersEdit { get; } = new();

    private RangeMarkerSetterType _currentRangeXYMarkerType;

    public RangeMarkerSetterType CurrentRangeXYMarkerType
    {
        get => _currentRangeXYMarkerType;
        set
        {
            if (_currentRangeXYMarkerType == value) return;
            // Also raises CanMarkRangeXY, which is derived from this value.
            SetProperty(ref _currentRangeXYMarkerType, value);
            OnPropertyChanged(nameof(CanMarkRangeXY));
        }
    }

    public bool CanMarkRangeXY => CurrentRangeXYMarkerType != RangeMarkerSetterType.GridInvalid;

    private bool _canEditRangeXY;

    public bool CanEditRangeXY
    {
        get => _canEditRangeXY;
        set
        {
            if (_canEditRangeXY == value) return;
            SetProperty(ref _canEditRangeXY, value);
        }
    }

    public ViewModelCommand MoveToMarkerCommand { get; }
    public ViewModelCommand RemoveMarkerCommand { get; }
    public ViewModelCommand ClearMarkersCommand { get; }
    public ViewModelCommand MarkRangeXYCommand { get; }

    /// <summary>
    /// True during LoadModelToEdition, so that markers rebuilt from the model do not write their
    /// midpoint into the center editor.
    /// </summary>
    private bool _isLoadingModel;

    public override void Update()
    {
        base.Update();

        // Device state is only re-read when its ModifiedVersion changes, so repeated Update calls
        // are cheap.
        if (_stageXYZDeviceModifiedVersion != _stageXYZDevice.ModifiedVersion)
        {
            _stageXYZDeviceModifiedVersion = _stageXYZDevice.ModifiedVersion;

            Tuple<double, double, double>? stagePosition = null;
            if (_stageXYZDevice.CurrentPositionX is not null &&
                _stageXYZDevice.CurrentPositionY is not null &&
                _stageXYZDevice.CurrentPositionZ is not null)
            {
                stagePosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value,
                    _stageXYZDevice.CurrentPositionY.Value,
                    _stageXYZDevice.CurrentPositionZ.Value);
            }

            // Tuple.Equals compares the components, so an identical position skips the distance
            // check.
            if (_stagePosition?.Equals(stagePosition) != true)
            {
                double? xDistance = null;
                double? yDistance = null;
                if (_stagePosition is not null && stagePosition is not null)
                {
                    xDistance = Math.Abs(_stagePosition.Item1 - stagePosition.Item1);
                    yDistance = Math.Abs(_stagePosition.Item2 - stagePosition.Item2);
                }

                // A null distance means the old or the new position is missing, and that always
                // updates. Otherwise the position must move more than MinXYDistance on X or Y, so
                // a Z-only move or a jitter under 1 keeps the old position and marker type.
                if (xDistance is null or > MinXYDistance || yDistance is > MinXYDistance)
                {
                    _stagePosition = stagePosition;
                    UpdateCurrentRangeXYMarkerType();
                }
            }

            // Camera frame size feeds both the size texts and the tile computation, so any change
            // refreshes both.
            if (_cameraAOIWidth != _stageXYZDevice.CameraAOIWidth ||
                _cameraAOIHeight != _stageXYZDevice.CameraAOIHeight ||
                _cameraVoxelXYSize != _stageXYZDevice.CameraVoxelXYSize)
            {
                _cameraAOIWidth = _stageXYZDevice.CameraAOIWidth;
                _cameraAOIHeight = _stageXYZDevice.CameraAOIHeight;
                _cameraVoxelXYSize = _stageXYZDevice.CameraVoxelXYSize;
                OnPropertyChanged(nameof(RangeXYEditDisplay));
                OnPropertyChanged(nameof(RangeXYEditDisplayApprox));
                UpdateTilesInfo();
            }

            if (_minTileOverlap != _stageXYZDevice.MinTileOverlap)
            {
                _minTileOverlap = _stageXYZDevice.MinTileOverlap;
                UpdateTilesInfo();
            }
        }
    }

    /// <summary>
    /// Assigns each marker its edge or corner type from the extremes it sits on. The extremes are
    /// compared by exact equality, because the tolerance is double.Epsilon. Corner checks run
    /// before the plain edge types. The min-X loop can overwrite what the max-X loop set when all X
    /// values are equal. For two markers at (5,0) and (5,10), the first becomes GridTopLeft and the
    /// second, skipped in the first loop, becomes GridBottomRight.
    /// </summary>
    private void UpdateRangeXYMarkersType()
    {
        if (RangeXYMarkersEdit.Count == 0) return;

        if (RangeXYMarkersEdit.Count == 1)
        {
            // A single marker defines no extremes yet, so it gets the generic edge type.
            RangeXYMarkersEdit[0].Type = RangeMarkerType.GridEdge;
            return;
        }

        var minX = RangeXYMarkersEdit.Min(m => m.X);
        var maxX = RangeXYMarkersEdit.Max(m => m.X);
        var minY = RangeXYMarkersEdit.Min(m => m.Y);
        var maxY = RangeXYMarkersEdit.Max(m => m.Y);

        var maxXMarkers = RangeXYMarkersEdit.Where(m => Math.Abs(m.X - maxX) < double.Epsilon).ToList();
        var minXMarkers = RangeXYMarkersEdit.Where(m => Math.Abs(m.X - minX) < double.Epsilon).ToList();
        var minYMarkers = RangeXYMarkersEdit.Where(m => Math.Abs(m.Y - minY) < double.Epsilon).ToList();
        var maxYMarkers = RangeXYMarkersEdit.Where(m => Math.Abs(m.Y - maxY) < double.Epsilon).ToList();

        foreach (var marker in maxXMarkers)
        {
            if (minYMarkers.Contains(marker))
            {
                marker.Type = RangeMarkerType.GridTopLeft;
                continue;
            }

            if (maxYMarkers.Contains(marker))
            {
                // A marker that is also at min X is left for the min-X loop, which makes it
                // GridBottomRight.
                if (!minXMarkers.Contains(marker))
                {
                    marker.Type = RangeMarkerType.GridBottomLeft;
                }
                continue;
            }

            marker.Type = RangeMarkerType.GridLeft;
        }

        foreach (var marker in minXMarkers)
        {
            if (maxYMarkers.Contains(marker))
            {
                marker.Type = RangeMarkerType.GridBottomRight;
                continue;
            }

            if (minYMarkers.Contains(marker))
            {
                // A marker also at max X already became GridTopLeft in the first loop and keeps
                // that type.
                if (!maxXMarkers.Contains(marker))
                {
                    marker.Type = RangeMarkerType.GridTopRight;
                }
                continue;
            }

            marker.Type = RangeMarkerType.GridRight;
        }

        // Top and bottom apply only to markers not already on an X extreme, so a corner is never
        // downgraded to an edge.
        foreach (var marker in minYMarkers)
        {
            if (!maxXMarkers.Contains(marker) &&
                !minXMarkers.Contains(marker))
            {
                marker.Type = RangeMarkerType.GridTop;
            }
        }

        foreach (var marker in maxYMarkers)
        {
            if (!maxXMarkers.Contains(marker) &&
                !minXMarkers.Contains(marker))
            {
                marker.Type = RangeMarkerType.GridBottom;
            }
        }
    }

    /// <summary>
    /// Decides what kind of marker MarkRangeXY would create at the current stage position. It then
    /// drives CanMarkRangeXY through CurrentRangeXYMarkerType.
    /// </summary>
    private void UpdateCurrentRangeXYMarkerType()
    {
        var shouldUpdate = _stagePosition is not null;
        if (shouldUpdate)
        {
            // Block repeated marking (same position) and especially on corners, changing a corner to top/bottom/left/right
            foreach (var marker in RangeXYMarkersEdit)
            {
                var dx = Math.Abs(_stagePosition!.Item1 - marker.X);
                var dy = Math.Abs(_stagePosition.Item2 - marker.Y);
                // Being within MinXYDistance of any existing marker on both axes blocks marking.
                if (dx < MinXYDistance && dy < MinXYDistance)
                {
                    shouldUpdate = false;
                }
            }
        }

        if (!shouldUpdate)
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridInvalid;
            return;
        }

        if (RangeXYMarkersEdit.Count == 0)
        {
            // With no markers yet, the first mark is always a plain edge.
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridEdge;
            return;
        }

        var minX = RangeXYMarkersEdit.Min(m => m.X);
        var maxX = RangeXYMarkersEdit.Max(m => m.X);
        var minY = RangeXYMarkersEdit.Min(m => m.Y);
        var maxY = RangeXYMarkersEdit.Max(m => m.Y);

        // "in" flags include the current extreme and "very" flags exceed it. A corner needs to be
        // strictly beyond on at least one axis. For example, with X equal to maxX and Y below
        // minY, the result is TopLeft.
        var inMaxX = _stagePosition!.Item1 >= maxX;
        var veryMaxX = _stagePosition.Item1 > maxX;
        var inMinX = _stagePosition.Item1 <= minX;
        var veryMinX = _stagePosition.Item1 < minX;
        var inMinY = _stagePosition.Item2 <= minY;
        var veryMinY = _stagePosition.Item2 < minY;
        var inMaxY = _stagePosition.Item2 >= maxY;
        var veryMaxY = _stagePosition.Item2 > maxY;

        // Corners are tested first, then single edges, so the order of these branches decides
        // ties. With markers at X 0..10 and Y 0..10, the position (12, 5) is only veryMaxX and
        // gives GridLeft, while (5, 5) is inside the rectangle and gives GridInvalid.
        if ((inMaxX && veryMinY) || (veryMaxX && inMinY))
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTopLeft;
        }
        else if ((inMinX && veryMaxY) || (veryMinX && inMaxY))
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottomRight;
        }
        else if ((inMinX && veryMinY) || (veryMinX && inMinY))
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTopRight;
        }
        else if ((inMaxX && veryMaxY) || (veryMaxX && inMaxY))
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottomLeft;
        }
        else if (veryMaxX)
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridLeft;
        }
        else if (veryMinX)
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridRight;
        }
        else if (veryMinY)
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTop;
        }
        else if (veryMaxY)
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottom;
        }
        else
        {
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridInvalid;
        }
    }

    /// <summary>
    /// Recomputes the range from the marker extents and pushes their midpoint into the center
    /// editor.
    /// </summary>
    private void UpdateRangeXYEdit()
    {
        if (RangeXYMarkersEdit.Count == 0)
        {
            RangeXYEdit = null;
            return;
        }

        var minX = RangeXYMarkersEdit.Min(m => m.X);
        var maxX = RangeXYMarkersEdit.Max(m => m.X);
        var minY = RangeXYMarkersEdit.Min(m => m.Y);
        var maxY = RangeXYMarkersEdit.Max(m => m.Y);

        // One marker still yields a null range, but falls through, so its position becomes the
        // center.
        if (RangeXYMarkersEdit.Count >= 2)
        {
            RangeXYEdit = new[] { maxX - minX, maxY - minY }.ToImmutableList();
        }
        else
        {
            RangeXYEdit = null;
        }

        // UpdateRangeXYMarkersXCoordinate and UpdateRangeXYMarkersYCoordinate shift markers by the
        // difference to this same midpoint, so markers only move when the center differs from it.
        if (_isLoadingModel) return;
        // Update center.
        var x = (minX + maxX) / 2;
        CenterXYZEditor.PositionXEditText = $"{x:0.###}";
        var y = (minY + maxY) / 2;
        CenterXYZEditor.PositionYEditText = $"{y:0.###}";
    }

    /// <summary>
    /// Translates all markers along X so that their midpoint equals the center editor's X. For
    /// example, markers at 0 and 10 with a new center of 8 all move by +3. Only marker properties
    /// change, not the collection, so the extents and the range stay the same.
    /// </summary>
    private void UpdateRangeXYMarkersXCoordinate()
    {
        if (RangeXYMarkersEdit.Count == 0) return;

        var minX = RangeXYMarkersEdit.Min(m => m.X);
        var maxX = RangeXYMarkersEdit.Max(m => m.X);
        var currentX = (minX + maxX) / 2;
        var deltaX = CenterXYZEditor.PositionXEdit - currentX;

        foreach (var marker in RangeXYMarkersEdit)
        {
            marker.X += deltaX;
        }
    }
    private void UpdateRangeXYMarkersYCoordinate()
    {
        if (RangeXYMarkersEdit.Count == 0) return;

        var minY = RangeXYMarkersEdit.Min(m => m.Y);
        var maxY = RangeXYMarkersEdit.Max(m => m.Y);
        var currentY = (minY + maxY) / 2;
        var deltaY = CenterXYZEditor.PositionYEdit - currentY;

        foreach (var marker in RangeXYMarkersEdit)
        {
            marker.Y += deltaY;
        }
    }

    /// <summary>
    /// Drives the stage to the marker's X and Y while keeping the current Z. It does nothing while
    /// the stage Z position is unknown.
    /// </summary>
    private void MoveToMarker(object rangeMarkerObject)
    {
        if (rangeMarkerObject is not RangeMarkerViewModel rangeMarker)
        {
            throw new ArgumentException(@"Unexpected type", nameof(rangeMarkerObject));
        }

        if (_stageXYZDevice.CurrentPositionZ is null) return;
        _stageXYZDevice.BeginMoveTo((rangeMarker.X, rangeMarker.Y, _stageXYZDevice.CurrentPositionZ.Value));
        _stageXYZDevice.StageAtPosition(Model.Name, null, null);
    }

    /// <summary>
    /// Clears the tile info when either input is missing. Otherwise it computes the tile count from
    /// the range, the camera frame size and the minimum overlap, and the actual overlap from that
    /// count.
    /// </summary>
    private void UpdateTilesInfo()
    {
        if (_rangeXYEdit is null || _cameraVoxelXYSize is null)
        {
            _tileCount = null;
            _tileOverlapXY = null;
        }
        else
        {
            var cameraWidth = _cameraAOIWidth * _cameraVoxelXYSize.Value;
            var cameraHeight = _cameraAOIHeight * _cameraVoxelXYSize.Value;
            _tileCount = TileUtils.GetTileCount(_rangeXYEdit[0], _rangeXYEdit[1], cameraWidth, cameraHeight, _minTileOverlap);
            _tileOverlapXY = TileUtils.GetTileOverlap(_rangeXYEdit[0], _rangeXYEdit[1], cameraWidth, cameraHeight,
                _tileCount.Item1, _tileCount.Item2);
        }

        OnPropertyChanged(nameof(TileXYEditDisplay));
        OnPropertyChanged(nameof(TileOverlapXYEditDisplay));
    }

    protected override void SaveToModel()
    {
        // With fewer than two markers there is no range, so the model's range and markers are
        // cleared together.
        if (RangeXYMarkersEdit.Count < 2)
        {
            Model.RangeXY = null;
            Model.RangeXYMarkers = null;
        }
        else
        {
            var rangeXYMarkers = new List<RangeXYMarker>();
            foreach (var rangeMarker in RangeXYMarkersEdit)
            {
                var type = MarkerTypeToRangeXYMarkerType[rangeMarker.Type];
                // An axis bound to a range extreme stores null, because loading rebuilds it from
                // center ± half range. X is therefore only kept, relative to the center X, for
                // MinY and MaxY markers. For example, a top marker at X 47 with center 50 stores
                // -3.
                double? x = type is 
                    RangeXYMarker.RangeXYMarkerType.MinX or
                    RangeXYMarker.RangeXYMarkerType.MaxX or
                    RangeXYMarker.RangeXYMarkerType.MinXMinY or 
                    RangeXYMarker.RangeXYMarkerType.MaxXMinY or 
                    RangeXYMarker.RangeXYMarkerType.MinXMaxY or 
                    RangeXYMarker.RangeXYMarkerType.MaxXMaxY ?
                    null : rangeMarker.X - CenterXYZEditor.PositionXEdit;
                // Likewise, Y is only kept, relative to the center Y, for MinX and MaxX markers.
                double? y = type is
                    RangeXYMarker.RangeXYMarkerType.MinXMinY or
                    RangeXYMarker.RangeXYMarkerType.MaxXMinY or
                    RangeXYMarker.RangeXYMarkerType.MinXMaxY or
                    RangeXYMarker.RangeXYMarkerType.MaxXMaxY or
                    RangeXYMarker.RangeXYMarkerType.MinY or
                    RangeXYMarker.RangeXYMarkerType.MaxY ?
                    null : rangeMarker.Y - CenterXYZEditor.PositionYEdit;
                // Z is always stored, relative to the center Z.
                var z = rangeMarker.Z - CenterXYZEditor.PositionZEdit;
                rangeXYMarkers.Add(new RangeXYMarker(type, (x, y, z)));
            }

            Model.RangeXYMarkers = rangeXYMarkers.ToImmutableArray();
            Model.RangeXY = RangeXYEdit;
        }

        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        _isLoadingModel = true;
        try
        {
            // Each Clear and Add fires the collection handler, which recomputes the range and the
            // types as the markers are rebuilt.
            RangeXYMarkersEdit.Clear();
            // Markers are only restored when both the range and the marker list exist in the
            // model.
            if (Model.RangeXY is not null && Model.RangeXYMarkers is not null)
            {
                foreach (var rangeXYMarker in Model.RangeXYMarkers)
                {
                    double x;
                    switch (rangeXYMarker.Type)
                    {
                        case RangeXYMarker.RangeXYMarkerType.MinXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MinXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MinX:
                            // Extreme axes come from the center and half the range. For example,
                            // center X 50 and width 20 put MinX markers at 40 and MaxX markers at
                            // 60.
                            x = Model.PositionX - Model.RangeXY[0] / 2;
                            break;
                        case RangeXYMarker.RangeXYMarkerType.MaxXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MaxXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MaxX:
                            x = Model.PositionX + Model.RangeXY[0] / 2;
                            break;
                        default:
                            // Non-extreme axes need the stored offset, and a missing one aborts
                            // the load with an exception.
                            if (rangeXYMarker.Coordinates.X is null) throw new Exception("Invalid range marker X coordinate");
                            x = Model.PositionX + rangeXYMarker.Coordinates.X.Value;
                            break;
                    }
                    
                    double y;
                    switch (rangeXYMarker.Type)
                    {
                        case RangeXYMarker.RangeXYMarkerType.MinXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MaxXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MinY:
                            y = Model.PositionY - Model.RangeXY[1] / 2;
                            break;
                        case RangeXYMarker.RangeXYMarkerType.MinXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MaxXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MaxY:
                            y = Model.PositionY + Model.RangeXY[1] / 2;
                            break;
                        default:
                            if (rangeXYMarker.Coordinates.Y is null) throw new Exception("Invalid range marker Y coordinate");
                            y = Model.PositionY + rangeXYMarker.Coordinates.Y.Value;
                            break;
                    }

                    if (rangeXYMarker.Coordinates.Z is null) throw new Exception("Invalid range marker Z coordinate");
                    var z = Model.PositionZ + rangeXYMarker.Coordinates.Z.Value;
                    RangeXYMarkersEdit.Add(new RangeMarkerViewModel(x, y, z));
                }
            }

            // Runs after the markers are in place, while the loading flag still suppresses the
            // center writes.
            base.LoadModelToEdition();
        }
        finally
        {
            // The flag is reset in finally so that a throw on a bad coordinate does not leave
            // center updates disabled.
            _isLoadingModel = false;
        }
    }

    private void RemoveMarker(object rangeMarkerObject)
    {
        if (rangeMarkerObject is not RangeMarkerViewModel rangeMarker)
        {
            throw new ArgumentException(@"Unexpected type", nameof(rangeMarkerObject));
        }

        // Removing a marker that is not in the collection is silently ignored.
        if (RangeXYMarkersEdit.Contains(rangeMarker))
        {
            RangeXYMarkersEdit.Remove(rangeMarker);
        }
    }

    private void ClearMarkers()
    {
        RangeXYMarkersEdit.Clear();
    }

    /// <summary>
    /// Reads the stage position directly instead of waiting for the next Update poll. That position
    /// then decides the marker type, replaces markers of the superseded types, adds the new marker,
    /// prunes redundant ones and saves.
    /// </summary>
    private void MarkRangeXY()
    {
        Tuple<double, double, double>? stagePosition = null;
        if (_stageXYZDevice.CurrentPositionX.HasValue && _stageXYZDevice.CurrentPositionY.HasValue &&
            _stageXYZDevice.CurrentPositionZ.HasValue)
        {
            stagePosition = new Tuple<double, double, double>(_stageXYZDevice.CurrentPositionX.Value,
                _stageXYZDevice.CurrentPositionY.Value, _stageXYZDevice.CurrentPositionZ.Value);
        }

        if (stagePosition is null) return;

        _stagePosition = stagePosition;
        UpdateCurrentRangeXYMarkerType();
        // Marking is refused when the position is inside the current rectangle or too close to an
        // existing marker.
        if (CurrentRangeXYMarkerType == RangeMarkerSetterType.GridInvalid) return;

        var newMarker = new RangeMarkerViewModel(stagePosition.Item1, stagePosition.Item2, stagePosition.Item3);

        if (MarkersToRemoveAtSet.TryGetValue(CurrentRangeXYMarkerType, out var markerTypesToRemove))
        {
            // Copied to a list first, because removing from the collection while enumerating it
            // would throw.
            var markersToRemoveAtSet = RangeXYMarkersEdit.Where(m => markerTypesToRemove.Contains(m.Type)).ToList();
            foreach (var marker in markersToRemoveAtSet)
            {
                RangeXYMarkersEdit.Remove(marker);
            }
        }
        // Its type is assigned by the collection handler that this Add triggers.
        RangeXYMarkersEdit.Add(newMarker);


        ClearRedundantMarkers();
        
        // Every successful mark saves at once, so the model always matches the markers on screen.
        Save();
        _stageXYZDevice.StageAtPosition(Model.Name, null, null);
    }

    /// <summary>
    /// Once two opposite corners exist, they alone define the rectangle, so every other marker is
    /// removed. Any corner also makes its adjacent edge markers unnecessary.
    /// </summary>
    private void ClearRedundantMarkers()
    {
        foreach (var rangeMarker in RangeXYMarkersEdit)
        {
            if (OppositeCorners.TryGetValue(rangeMarker.Type, out var oppositeType))
            {
                var oppositeMarker = RangeXYMarkersEdit.FirstOrDefault(m => m.Type == oppositeType);
                if (oppositeMarker is null) continue;

                var invalidMarkers = RangeXYMarkersEdit.Where(marker =>
                    marker.Type != rangeMarker.Type && marker.Type != oppositeMarker.Type).ToList();
                foreach (var invalidMarker in invalidMarkers)
                {
                    RangeXYMarkersEdit.Remove(invalidMarker);
                }
                // Stops the enumeration right after removing items, since continuing to enumerate
                // a modified collection would throw.
                break;
            }
        }

        // Edge markers adjacent to a corner marker must be removed
        var markersToRemove = new HashSet<RangeMarkerViewModel>();
        foreach (var rangeMarker in RangeXYMarkersEdit)
        {
            if (CornerToSingleEdge.TryGetValue(rangeMarker.Type, out var singleEdgeTypes))
            {
                var edgeMarkers = RangeXYMarkersEdit.Where(m => singleEdgeTypes.Contains(m.Type)).ToList();
                markersToRemove.UnionWith(edgeMarkers);
            }
        }
        foreach (var marker in markersToRemove)
        {
            RangeXYMarkersEdit.Remove(marker);
        }
    }
    
    /// <summary>
    /// Zero markers is valid and simply means no range. The null-forgiving access is safe because
    /// count two or more always produces a non-null RangeXYEdit, and the collection handler updates
    /// it before validating.
    /// </summary>
    private string? ValidateRangeXYMarkersEdit()
    {
        if (RangeXYMarkersEdit.Count == 0) return null;

        if (RangeXYMarkersEdit.Count is < 2 or > 4) return "Range along X and Y axes must have between 2 and 4 markers.";
        // Fails only when both extents are essentially zero, so a range that is flat along one
        // axis is accepted.
        if (RangeXYEdit![0] <= double.Epsilon && RangeXYEdit[1] <= double.Epsilon) return "Range cannot be null.";

        return null;
    }

    protected override void OnModelChanged()
    {
        base.OnModelChanged();
        RangeXY = Model.RangeXY;
    }

    protected override void OnModelPermissionChanged()
    {
        base.OnModelPermissionChanged();

        // Editing is disabled when the model freezes its RangeXY property.
        CanEditRangeXY = !Model.IsPropertyFrozen(nameof(RangeXY));
    }

    private void RangeXYMarkersEditOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // RangeXYEdit must be recomputed before validation, which reads it.
        UpdateRangeXYEdit();
        UpdateRangeXYMarkersType();
        UpdateCurrentRangeXYMarkerType();
        // Raised here as well as in the RangeXYEdit setter, because the texts also depend on the
        // marker count. Going between zero and one marker leaves the range null and changes only
        // the text.
        OnPropertyChanged(nameof(RangeXYEditDisplay));
        OnPropertyChanged(nameof(RangeXYEditDisplayApprox));
        ValidateProperty(nameof(RangeXYMarkersEdit));
        OnDirty();
    }

    /// <summary>
    /// A center edit moves the markers, so the marker type at the unchanged stage position must be
    /// re-evaluated.
    /// </summary>
    private void CenterXYZEditorOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName!.Equals(nameof(CenterXYZEditor.PositionXEdit)))
        {
            UpdateRangeXYMarkersXCoordinate();
            UpdateCurrentRangeXYMarkerType();
        }
        else if (e.PropertyName!.Equals(nameof(CenterXYZEditor.PositionYEdit)))
        {
            UpdateRangeXYMarkersYCoordinate();
            UpdateCurrentRangeXYMarkerType();
        }
    }
}
