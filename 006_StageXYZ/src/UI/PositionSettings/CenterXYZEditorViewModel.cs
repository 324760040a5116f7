/*
 * Edits the centre of a stored stage position as three text fields for X, Y and Z, and can copy
 * the stage's current position into them. Each text setter always stores the text, but sets its
 * numeric value only when Number parsing and the device limit check both pass. SaveToModel writes
 * those numeric values to the model. Update reads the device position, caches it as a tuple, and
 * enables or disables the three copy commands when the tuple changes. A copy command checks the
 * cached position, fills the texts, saves, and then calls StageAtPosition with the model name.
 */
using System;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;

namespace StageXYZ.UI.PositionSettings;

public class CenterXYZEditorViewModel : BaseEditionViewModel<PositionUserSettings>
{
    private readonly AppServices _services;
    private readonly StageXYZDevice _stageXYZDevice;
    /// <summary>
    /// Last position read by Update. It is null unless X, Y and Z all had values, and UpdateCenter
    /// copies from it.
    /// </summary>
    private Tuple<double, double, double> _stagePosition;
    private double _positionXEdit;
    private string _positionXEditText;
    private double _positionYEdit;
    private string _positionYEditText;
    private double _positionZEdit;
    private string _positionZEditText;

    public CenterXYZEditorViewModel(PositionUserSettings model, AppServices services, StageXYZDevice stageXYZDevice)
        : base(model)
    {
        _services = services;
        _stageXYZDevice = stageXYZDevice;

        UpdateXYZCenterCommand = new ViewModelCommand(UpdateXYZCenter);
        UpdateXYCenterCommand = new ViewModelCommand(UpdateXYCenter);
        UpdateZCenterCommand = new ViewModelCommand(UpdateZCenter);
        
        // Hands each text property's validator to the base class, the same methods the setters
        // call before parsing.
        RegisterProperty(nameof(PositionXEditText), ValidatePositionXEdit);
        RegisterProperty(nameof(PositionYEditText), ValidatePositionYEdit);
        RegisterProperty(nameof(PositionZEditText), ValidatePositionZEditText);
    }
    
    /// <summary>
    /// Set by PositionSettingsViewModel after construction, so these are null inside the
    /// constructor.
    /// </summary>
    public RangeXYEditorViewModel RangeXYEditor { get; set; }

    public RangeZEditorViewModel RangeZEditor { get; set; }

    public double PositionXEdit
    {
        get => _positionXEdit;
        private set
        {
            if (_positionXEdit == value) return;
            SetProperty(nameof(PositionXEdit), ref _positionXEdit, value);
        }
    }

    public string PositionXEditText
    {
        get => _positionXEditText;
        set
        {
            if (_positionXEditText == value) return;
            SetEditionProperty(nameof(PositionXEditText), ref _positionXEditText, value);
            // An invalid entry keeps its text on screen but leaves PositionXEdit at its last good
            // value, and that is the value SaveToModel writes.
            if (ValidatePositionXEdit() == null)
                PositionXEdit = Number.ParseDoubleArithmetic(PositionXEditText);
        }
    }

    public double PositionYEdit
    {
        get => _positionYEdit;
        private set
        {
            if (_positionYEdit == value) return;
            SetProperty(nameof(PositionYEdit), ref _positionYEdit, value);
        }
    }

    public string PositionYEditText
    {
        get => _positionYEditText;
        set
        {
           if (_positionYEditText == value) return;
           SetEditionProperty(nameof(PositionYEditText), ref _positionYEditText, value);
           // Same rule as X: the numeric Y changes only when the text validates.
           if (ValidatePositionYEdit() == null)
               PositionYEdit = Number.ParseDoubleArithmetic(PositionYEditText);
        }
    }

    public double PositionZEdit
    {
        get => _positionZEdit;
        private set
        {
            if (_positionZEdit == value) return;
            SetProperty(nameof(PositionZEdit), ref _positionZEdit, value);
        }
    }

    public string PositionZEditText
    {
        get => _positionZEditText;
        set
        {
            if (_positionZEditText == value) return;
            SetEditionProperty(nameof(PositionZEditText), ref _positionZEditText, value);
            // Same rule as X: the numeric Z changes only when the text validates.
            if (ValidatePositionZEditText() == null)
                PositionZEdit = Number.ParseDoubleArithmetic(PositionZEditText);
        }
    }

    public ViewModelCommand UpdateXYZCenterCommand { get; }

    public ViewModelCommand UpdateXYCenterCommand { get; }

    public ViewModelCommand UpdateZCenterCommand { get; }

    public override void Update()
    {
        base.Update();
        
        Tuple<double, double, double> stagePosition = null;
        // A position is formed only when all three axes report a value. If any axis is missing,
        // the result stays null.
        if (_stageXYZDevice.CurrentPositionX != null && _stageXYZDevice.CurrentPositionY != null)
        {
            if (_stageXYZDevice.CurrentPositionZ != null)
            {
                stagePosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value,
                                                  _stageXYZDevice.CurrentPositionY.Value,
                                                  _stageXYZDevice.CurrentPositionZ.Value);
            }

        }

        // Compares by tuple value. Going from null to (10, 20, 5) enables all three commands,
        // going back to null disables them, and an unchanged position skips the block. When both
        // values are null, the ?. yields null rather than true, so the block still runs and the
        // commands are disabled again.
        if (_stagePosition?.Equals(stagePosition) != true)
        {
            _stagePosition = stagePosition;
            var canExecute = _stagePosition != null;
            UpdateXYZCenterCommand.SetEnable(canExecute, null);
            UpdateXYCenterCommand.SetEnable(canExecute, null);
            UpdateZCenterCommand.SetEnable(canExecute, null);
        }
    }

    protected override void SaveToModel()
    {
        Model.PositionX = PositionXEdit;
        Model.PositionY = PositionYEdit;
        Model.PositionZ = PositionZEdit;

        base.SaveToModel();
    }

    /// <summary>
    /// Formats with at most three decimals, e.g. 12.34567 becomes "12.346" and 5.0 becomes "5".
    /// Each assignment goes through the text setter, which validates and sets the numeric value.
    /// </summary>
    protected override void LoadModelToEdition()
    {
        PositionXEditText = $"{Model.PositionX:0.###}";
        PositionYEditText = $"{Model.PositionY:0.###}";
        PositionZEditText = $"{Model.PositionZ:0.###}";

        base.LoadModelToEdition();
    }

    private void UpdateXYZCenter()
    {
        UpdateCenter(true, true);
    }
    
    private void UpdateXYCenter()
    {
        UpdateCenter(true, false);
    }

    private void UpdateZCenter()
    {
        UpdateCenter(false, true);
    }

    /// <summary>
    /// setXY covers X and Y together, setZ covers Z. All selected axes are checked against the
    /// device limits before any text changes, so a failure leaves the editor unchanged.
    /// </summary>
    private void UpdateCenter(bool setXY, bool setZ)
    {
        if (_stagePosition == null) return;

        // check values first
        string messageX = null;
        string messageY = null;
        string messageZ = null;

        if (setXY)
        {
            messageX = _stageXYZDevice.ValidatePositionX(_stagePosition.Item1);
        }

        if (setXY)
        {
            messageY = _stageXYZDevice.ValidatePositionY(_stagePosition.Item2);
        }

        if (setZ)
        {
            messageZ = _stageXYZDevice.ValidatePositionZ(_stagePosition.Item3);
        }

        // Only the first failing message is shown, in X, Y, Z order.
        var message = messageX ?? messageY ?? messageZ;
        if (message != null)
        {
            _services.PromptService.ShowError($"Update position: Can't update position. {message}");
            return;
        }

        // Assigning through the text setters refreshes the numeric values, which Save then writes
        // to the model.
        if (setXY)
        {
            PositionXEditText = $"{_stagePosition.Item1:0.###}";
            PositionYEditText = $"{_stagePosition.Item2:0.###}";
        }
        
        if (setZ)
        {
            PositionZEditText = $"{_stagePosition.Item3:0.###}";
        }

        // save
        Save();

        // stage at center
        _stageXYZDevice.StageAtPosition(Model.Name, null);
    }

    /// <summary>
    /// Returns null when the text is acceptable. Otherwise it returns the Number arithmetic message
    /// for unit µm, or, if the text parses, the device's X limit message for the parsed value.
    /// </summary>
    private string ValidatePositionXEdit()
    {
        var messageArithmetic = Number.ValidateArithmetic(_positionXEditText, "µm", 3);
        if (messageArithmetic != null) return messageArithmetic;

        var positionX = Number.ParseDoubleArithmetic(_positionXEditText);
        return _stageXYZDevice.ValidatePositionX(positionX);
    }
    
    /// <summary>
    /// Same two-step check as X, against the device's Y limits.
    /// </summary>
    private string ValidatePositionYEdit()
    {
        var messageArithmetic = Number.ValidateArithmetic(_positionYEditText, "µm", 3);
        if (messageArithmetic != null) return messageArithmetic;
        
        var positionY = Number.ParseDoubleArithmetic(_positionYEditText);
        return _stageXYZDevice.ValidatePositionY(positionY);
    }
    
    /// <summary>
    /// Same two-step check as X, against the device's Z limits.
    /// </summary>
    private string ValidatePositionZEditText()
    {
        var messageArithmetic = Number.ValidateArithmetic(_positionZEditText, "µm", 3);
        if (messageArithmetic != null) return messageArithmetic;
        
        var positionZ = Number.ParseDoubleArithmetic(_positionZEditText);
        return _stageXYZDevice.ValidatePositionZ(positionZ);
    }
}
