/*
 * Item view model for one stored position that owns three child editors for the XYZ centre, the XY
 * range and the Z range, all editing the same model. The children are cross-linked and registered
 * with the base class, each with its invalid-state message. SkipPosition mirrors the saved model
 * value, and SkipPositionEdit holds the edited copy that is loaded in LoadModelToEdition and
 * written back in SaveToModel.
 */
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;

namespace StageXYZ.UI.PositionSettings;

public class PositionSettingsViewModel : UserSettingsItemViewModel<PositionUserSettings>
{
    private bool _skipPosition;
    private bool _skipPositionEdit;

    public PositionSettingsViewModel(PositionUserSettings model, AppServices services, StageXYZDevice stageXYZDevice)
        : base(model, services)
    {
        CenterXYZEditor = new CenterXYZEditorViewModel(model, services, stageXYZDevice);
        RangeXYEditor = new RangeXYEditorViewModel(model, stageXYZDevice);
        RangeZEditor = new RangeZEditorViewModel(model, stageXYZDevice);
        
        // The links are set only after all three editors exist, since each one refers to another.
        CenterXYZEditor.RangeXYEditor = RangeXYEditor;
        CenterXYZEditor.RangeZEditor = RangeZEditor;
        RangeXYEditor.CenterXYZEditor = CenterXYZEditor;
        RangeZEditor.CenterXYZEditor = CenterXYZEditor;
        
        // Each child is registered with the message to report when that child is invalid.
        RegisterChildEditor(CenterXYZEditor, nameof(CenterXYZEditor), "Center XYZ is invalid.");
        RegisterChildEditor(RangeXYEditor, nameof(RangeXYEditor), "Range XY is invalid.");
        RegisterChildEditor(RangeZEditor, nameof(RangeZEditor), "Range Z is invalid.");
    }

    public CenterXYZEditorViewModel CenterXYZEditor { get; }

    public RangeXYEditorViewModel RangeXYEditor { get; }

    public RangeZEditorViewModel RangeZEditor { get; }
    
    public bool SkipPosition
    {
        get => _skipPosition;
        set
        {
            if (_skipPosition == value) return;
            SetProperty(nameof(SkipPosition), ref _skipPosition, value);
        }
    }
    
    public bool SkipPositionEdit
    {
        get => _skipPositionEdit;
        set
        {
            if (_skipPositionEdit == value) return;
            SetEditionProperty(nameof(SkipPositionEdit), ref _skipPositionEdit, value);
        }
    }

    protected override void SaveToModel()
    {
        Model.SkipPosition = SkipPositionEdit;
        
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        SkipPositionEdit = Model.SkipPosition;
        
        base.LoadModelToEdition();
    }

    /// <summary>
    /// Keeps the displayed SkipPosition in step with the model whenever the model changes, separate
    /// from the edited copy.
    /// </summary>
    protected override void OnModelChanged()
    {
        SkipPosition = Model.SkipPosition;
        
        base.OnModelChanged();
    }

    /// <summary>
    /// Checks the edited name against the names in the model's parent list, passing the current
    /// Name as well.
    /// </summary>
    protected override string ValidateNameEdit()
    {
        return PositionUserSettings.ValidateName(Model.Parent.Names, Name, NameEdit);
    }
}
