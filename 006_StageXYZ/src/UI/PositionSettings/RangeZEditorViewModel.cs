using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings.RangeMarkers;

namespace StageXYZ.UI.PositionSettings;

/// <summary>
/// Edits the Z range of one saved position from two marked stage positions: the top, at the lowest
/// Z (the end BeginMoveTop reaches in either stack direction), and the bottom, at the highest Z. As
/// for the XY range, the pinned coordinate (Z = centre ∓ RangeZ / 2) is rebuilt from the range on
/// load, and only the free X and Y are stored, as offsets from the centre.
/// </summary>
public class RangeZEditorViewModel : BaseEditionViewModel<PositionUserSettings>
{
    private const string NotMeasuredText = "Not measured";
    private const string MeasuringText = "1 marker left...";
    private const string RangeUnit = "µm";
    private const double MinZDistance = 1.0D;

    private readonly StageXYZDevice _stageXYZDevice;
    private int _stageXYZDeviceModifiedVersion = -1;
    private Tuple<double, double, double>? _stagePosition;
    private bool _isLoadingModel;
    private CenterXYZEditorViewModel _centerXYZEditor = null!;
    private double? _rangeZEdit;
    private RangeMarkerSetterType _currentRangeZMarkerType;
    private bool _canEditRangeZ;

    public RangeZEditorViewModel(PositionUserSettings model, StageXYZDevice stageXYZDevice) : base(model)
    {
        _stageXYZDevice = stageXYZDevice;

        MoveToMarkerCommand = new ViewModelCommand(MoveToMarker);
        RemoveMarkerCommand = new ViewModelCommand(RemoveMarker);
        ClearMarkersCommand = new ViewModelCommand(ClearMarkers);
        MarkRangeZCommand = new ViewModelCommand(MarkRangeZ);

        RegisterProperty(nameof(RangeZMarkersEdit), ValidateRangeZMarkersEdit, [SaveCommand]);
        RangeZMarkersEdit.CollectionChanged += RangeZMarkersEditOnCollectionChanged;
    }

    public CenterXYZEditorViewModel CenterXYZEditor
    {
        get => _centerXYZEditor;
        set
        {
            // This may be assigned only once, so the change handler cannot be subscribed twice.
            if (_centerXYZEditor is not null) throw new InvalidOperationException("The center XYZ editor is already set.");
            _centerXYZEditor = value;
            _centerXYZEditor.PropertyChanged += CenterXYZEditorOnPropertyChanged;
        }
    }

    public double? RangeZEdit
    {
        get => _rangeZEdit;
        private set
        {
            SetProperty(ref _rangeZEdit, value);
            OnPropertyChanged(nameof(RangeZEditDisplay));
        }
    }

    public string RangeZEditDisplay => _rangeZEdit is null
        ? RangeZMarkersEdit.Count == 0 ? NotMeasuredText : MeasuringText
        : $"{_rangeZEdit:0.###}{RangeUnit}";

    public ObservableCollection<RangeMarkerViewModel> RangeZMarkersEdit { get; } = new();

    public RangeMarkerSetterType CurrentRangeZMarkerType
    {
        get => _currentRangeZMarkerType;
        set
        {
            if (_currentRangeZMarkerType == value) return;
            SetProperty(ref _currentRangeZMarkerType, value);
            OnPropertyChanged(nameof(CanMarkRangeZ));
        }
    }

    public bool CanMarkRangeZ => CurrentRangeZMarkerType != RangeMarkerSetterType.StackInvalid;

    public bool CanEditRangeZ
    {
        get => _canEditRangeZ;
        set => SetProperty(ref _canEditRangeZ, value);
    }

    public ViewModelCommand MoveToMarkerCommand { get; }
    public ViewModelCommand RemoveMarkerCommand { get; }
    public ViewModelCommand ClearMarkersCommand { get; }
    public ViewModelCommand MarkRangeZCommand { get; }

    public override void Update()
    {
        base.Update();

        if (_stageXYZDeviceModifiedVersion == _stageXYZDevice.ModifiedVersion) return;
        _stageXYZDeviceModifiedVersion = _stageXYZDevice.ModifiedVersion;

        var stagePosition = GetStagePosition();
        if (_stagePosition?.Equals(stagePosition) == true) return;
        _stagePosition = stagePosition;
        UpdateCurrentRangeZMarkerType();
    }

    private Tuple<double, double, double>? GetStagePosition()
    {
        if (_stageXYZDevice.CurrentPositionX is not { } x || _stageXYZDevice.CurrentPositionY is not { } y ||
            _stageXYZDevice.CurrentPositionZ is not { } z)
            return null;
        return Tuple.Create(x, y, z);
    }

    /// <summary>
    /// Chooses what a mark at the current stage position would become: the first marker, a new top
    /// or bottom beyond the range, or, inside the range, a replacement of the nearer end. Marking is
    /// invalid while the position is unknown or within MinZDistance of a marker.
    /// </summary>
    private void UpdateCurrentRangeZMarkerType()
    {
        if (_stagePosition is null || RangeZMarkersEdit.Any(m => Math.Abs(_stagePosition.Item3 - m.Z) < MinZDistance))
        {
            CurrentRangeZMarkerType = RangeMarkerSetterType.StackInvalid;
            return;
        }

        if (RangeZMarkersEdit.Count == 0)
        {
            CurrentRangeZMarkerType = RangeMarkerSetterType.StackEdge;
            return;
        }

        var z = _stagePosition.Item3;
        var topZ = RangeZMarkersEdit.Min(m => m.Z);
        var bottomZ = RangeZMarkersEdit.Max(m => m.Z);
        if (z < topZ)
            CurrentRangeZMarkerType = RangeMarkerSetterType.StackTop;
        else if (z > bottomZ)
            CurrentRangeZMarkerType = RangeMarkerSetterType.StackBottom;
        else
            CurrentRangeZMarkerType = z - topZ < bottomZ - z
                ? RangeMarkerSetterType.StackCenterSetTop
                : RangeMarkerSetterType.StackCenterSetBottom;
    }

    /// <summary>
    /// A lone marker is an edge; with two, the lower Z is the top and the higher the bottom.
    /// </summary>
    private void UpdateRangeZMarkersType()
    {
        var markers = RangeZMarkersEdit.OrderBy(m => m.Z).ToList();
        if (markers.Count == 1)
        {
            markers[0].Type = RangeMarkerType.StackEdge;
        }
        else if (markers.Count == 2)
        {
            markers[0].Type = RangeMarkerType.StackTop;
            markers[1].Type = RangeMarkerType.StackBottom;
        }
    }

    /// <summary>
    /// The range is the Z span of the two markers. The centre Z follows the markers' midpoint (the
    /// marker itself while only one exists), except while loading, when the centre comes from the
    /// model.
    /// </summary>
    private void UpdateRangeZEdit()
    {
        if (RangeZMarkersEdit.Count == 0)
        {
            RangeZEdit = null;
            return;
        }

        var minZ = RangeZMarkersEdit.Min(m => m.Z);
        var maxZ = RangeZMarkersEdit.Max(m => m.Z);
        RangeZEdit = RangeZMarkersEdit.Count >= 2 ? maxZ - minZ : null;

        if (_isLoadingModel) return;
        CenterXYZEditor.PositionZEditText = $"{(minZ + maxZ) / 2:0.###}";
    }

    /// <summary>
    /// Moves the markers along Z so that their midpoint follows an edited centre Z.
    /// </summary>
    private void UpdateRangeZMarkersZCoordinate()
    {
        if (RangeZMarkersEdit.Count == 0) return;

        var deltaZ = CenterXYZEditor.PositionZEdit - (RangeZMarkersEdit.Min(m => m.Z) + RangeZMarkersEdit.Max(m => m.Z)) / 2;
        foreach (var marker in RangeZMarkersEdit)
        {
            marker.Z += deltaZ;
        }
    }

    /// <summary>
    /// Only Z moves to the marker; X and Y stay where the stage is, as the XY range editor keeps Z.
    /// </summary>
    private void MoveToMarker(object? rangeMarkerObject)
    {
        if (rangeMarkerObject is not RangeMarkerViewModel rangeMarker)
        {
            throw new ArgumentException(@"Unexpected type", nameof(rangeMarkerObject));
        }

        if (_stageXYZDevice.CurrentPositionX is not { } x || _stageXYZDevice.CurrentPositionY is not { } y) return;
        _stageXYZDevice.BeginMoveTo(new Vector3D(x, y, rangeMarker.Z));
        _stageXYZDevice.StageAtPosition(Model.Name, null, null);
    }

    private void RemoveMarker(object? rangeMarkerObject)
    {
        if (rangeMarkerObject is not RangeMarkerViewModel rangeMarker)
        {
            throw new ArgumentException(@"Unexpected type", nameof(rangeMarkerObject));
        }

        RangeZMarkersEdit.Remove(rangeMarker);
    }

    private void ClearMarkers()
    {
        RangeZMarkersEdit.Clear();
    }

    /// <summary>
    /// Adds a marker at the current stage position. With two markers already set, the new one
    /// replaces the end it was classified as (top or bottom). Every mark is saved straight to the
    /// model.
    /// </summary>
    private void MarkRangeZ()
    {
        _stagePosition = GetStagePosition();
        UpdateCurrentRangeZMarkerType();
        if (_stagePosition is null || CurrentRangeZMarkerType == RangeMarkerSetterType.StackInvalid) return;

        if (RangeZMarkersEdit.Count == 2)
        {
            var replacedType = CurrentRangeZMarkerType is RangeMarkerSetterType.StackTop or RangeMarkerSetterType.StackCenterSetTop
                ? RangeMarkerType.StackTop
                : RangeMarkerType.StackBottom;
            RangeZMarkersEdit.Remove(RangeZMarkersEdit.First(m => m.Type == replacedType));
        }
        RangeZMarkersEdit.Add(new RangeMarkerViewModel(_stagePosition.Item1, _stagePosition.Item2, _stagePosition.Item3));

        Save();
        _stageXYZDevice.StageAtPosition(Model.Name, null, null);
    }

    /// <summary>
    /// An empty list is valid and means no range; otherwise both ends are required.
    /// </summary>
    private string? ValidateRangeZMarkersEdit()
    {
        if (RangeZMarkersEdit.Count == 0) return null;
        if (RangeZMarkersEdit.Count != 2) return "Range along Z axis must have 2 markers.";
        if (RangeZEdit <= double.Epsilon) return "Range cannot be null.";
        return null;
    }

    protected override void SaveToModel()
    {
        if (RangeZMarkersEdit.Count < 2)
        {
            Model.RangeZ = null;
            Model.MinRangeZMarker = null;
            Model.MaxRangeZMarker = null;
        }
        else
        {
            var top = RangeZMarkersEdit.MinBy(m => m.Z)!;
            var bottom = RangeZMarkersEdit.MaxBy(m => m.Z)!;
            Model.MinRangeZMarker = ImmutableList.Create(top.X - CenterXYZEditor.PositionXEdit, top.Y - CenterXYZEditor.PositionYEdit);
            Model.MaxRangeZMarker = ImmutableList.Create(bottom.X - CenterXYZEditor.PositionXEdit, bottom.Y - CenterXYZEditor.PositionYEdit);
            Model.RangeZ = RangeZEdit;
        }

        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        _isLoadingModel = true;
        try
        {
            RangeZMarkersEdit.Clear();
            // The inverse of SaveToModel, so relative to the edited centre, which holds the model's
            // centre unless it has unsaved edits (marking saves the range before the centre).
            if (Model.RangeZ is { } rangeZ && Model.MinRangeZMarker is { } min && Model.MaxRangeZMarker is { } max)
            {
                var (x, y, z) = (CenterXYZEditor.PositionXEdit, CenterXYZEditor.PositionYEdit, CenterXYZEditor.PositionZEdit);
                RangeZMarkersEdit.Add(new RangeMarkerViewModel(x + min[0], y + min[1], z - rangeZ / 2));
                RangeZMarkersEdit.Add(new RangeMarkerViewModel(x + max[0], y + max[1], z + rangeZ / 2));
            }

            base.LoadModelToEdition();
        }
        finally
        {
            _isLoadingModel = false;
        }
    }

    protected override void OnModelPermissionChanged()
    {
        base.OnModelPermissionChanged();

        CanEditRangeZ = !Model.IsPropertyFrozen(nameof(Model.RangeZ));
    }

    private void RangeZMarkersEditOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateRangeZEdit();
        UpdateRangeZMarkersType();
        UpdateCurrentRangeZMarkerType();
        OnPropertyChanged(nameof(RangeZEditDisplay));
        ValidateProperty(nameof(RangeZMarkersEdit));
        OnDirty();
    }

    private void CenterXYZEditorOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CenterXYZEditor.PositionZEdit))
        {
            UpdateRangeZMarkersZCoordinate();
            UpdateCurrentRangeZMarkerType();
        }
    }
}
