/*
 * Edits one exposure settings entry. Each model field has an edit copy, text for numbers and bool
 * for flags. LoadModelToEdition fills these copies from the model, and SaveToModel parses them
 * back with int.Parse. The constructor registers the validated properties. The pivoting and
 * full-field-of-view flags have no checks of their own but list exposure time and range as
 * dependents, so their checks can run again when a flag changes.
 */
using AcquisitionController.Models.Settings;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using System;
using System.Collections.Immutable;

namespace AcquisitionController.UI;

public class ExposureSettingsViewModel : UserSettingsItemViewModel<ExposureUserSettings>
{
    // Const
    private const int MinExposureTimeForPivoting = 30;
    /// <summary>
    /// Upper bound of exposure time in ms; the lower bound of 10 is written inline in
    /// ValidateExposureTimeEdit, and MinExposureTimeForPivoting applies only while pivoting is on.
    /// </summary>
    private const int MaxExposureTime = 500;

    // Properties
    private string _exposureTimeEdit;
    private bool _pivotingEdit;
    private bool _isRangeFullFOVEdit;
    private string _rangeEdit;
    private bool _illumination1Edit;
    private bool _illumination2Edit;
    private string _offset1Edit;
    private string _offset2Edit;

    public ExposureSettingsViewModel(ExposureUserSettings model, AppServices services) : base(model, services)
    {
        // Register properties
        RegisterProperty(nameof(ExposureTimeEdit), ValidateExposureTimeEdit);
        // ValidateExposureTimeEdit reads PivotingEdit, so exposure time is listed as a dependent:
        // a 20 ms value becomes invalid once pivoting is turned on.
        RegisterProperty(nameof(PivotingEdit), BlankValidator, ImmutableList.Create(nameof(ExposureTimeEdit)));
        // ValidateRangeEdit skips its check in full-FOV mode, so toggling the flag lists RangeEdit
        // as dependent.
        RegisterProperty(nameof(IsRangeFullFOVEdit), BlankValidator, ImmutableList.Create(nameof(RangeEdit)));
        RegisterProperty(nameof(RangeEdit), ValidateRangeEdit);
        RegisterProperty(nameof(Offset1Edit), ValidateOffset1Edit);
        RegisterProperty(nameof(Offset2Edit), ValidateOffset2Edit);
    }

    public string ExposureTimeEdit
    {
        get => _exposureTimeEdit;
        set
        {
            // The equality guard skips SetEditionProperty when the value is unchanged; every edit
            // property below uses the same pattern.
            if (_exposureTimeEdit == value) return;
            SetEditionProperty(nameof(ExposureTimeEdit), ref _exposureTimeEdit, value);
        }
    }

    public bool PivotingEdit
    {
        get => _pivotingEdit;
        set
        {
            if (_pivotingEdit == value) return;
            SetEditionProperty(nameof(PivotingEdit), ref _pivotingEdit, value);
        }
    }

    public bool IsRangeFullFOVEdit
    {
        get => _isRangeFullFOVEdit;
        set
        {
            if (_isRangeFullFOVEdit == value) return;
            SetEditionProperty(nameof(IsRangeFullFOVEdit), ref _isRangeFullFOVEdit, value);
        }
    }

    public string RangeEdit
    {
        get => _rangeEdit;
        set
        {
            if (_rangeEdit == value) return;
            SetEditionProperty(nameof(RangeEdit), ref _rangeEdit, value);
        }
    }

    public bool Illumination1Edit
    {
        get => _illumination1Edit;
        set
        {
            if (_illumination1Edit == value) return;
            SetEditionProperty(nameof(Illumination1Edit), ref _illumination1Edit, value);
        }
    }

    public bool Illumination2Edit
    {
        get => _illumination2Edit;
        set
        {
            if (_illumination2Edit == value) return;
            SetEditionProperty(nameof(Illumination2Edit), ref _illumination2Edit, value);
        }
    }

    public string Offset1Edit
    {
        get => _offset1Edit;
        set
        {
            if (_offset1Edit == value) return;
            SetEditionProperty(nameof(Offset1Edit), ref _offset1Edit, value);
        }
    }

    public string Offset2Edit
    {
        get => _offset2Edit;
        set
        {
            if (_offset2Edit == value) return;
            SetEditionProperty(nameof(Offset2Edit), ref _offset2Edit, value);
        }
    }

    protected override void SaveToModel()
    {
        Model.ExposureTime = int.Parse(ExposureTimeEdit);
        Model.Pivoting = PivotingEdit;
        Model.IsRangeFullFOV = IsRangeFullFOVEdit;
        // In full-FOV mode Range is not written, so the model keeps its previous range.
        if (!IsRangeFullFOVEdit)
        {
            Model.Range = int.Parse(RangeEdit);
        }

        Model.Illumination1 = Illumination1Edit;
        Model.Illumination2 = Illumination2Edit;
        Model.Offset1 = int.Parse(Offset1Edit);
        Model.Offset2 = int.Parse(Offset2Edit);
        // The base save runs only after every field has been copied into the model.
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        ExposureTimeEdit = Convert.ToString(Model.ExposureTime);
        PivotingEdit = Model.Pivoting;
        IsRangeFullFOVEdit = Model.IsRangeFullFOV;
        // The range text is filled even in full-FOV mode, so clearing the flag shows the stored
        // value.
        RangeEdit = Convert.ToString(Model.Range);
        Illumination1Edit = Model.Illumination1;
        Illumination2Edit = Model.Illumination2;
        Offset1Edit = Convert.ToString(Model.Offset1);
        Offset2Edit = Convert.ToString(Model.Offset2);

        base.LoadModelToEdition();
    }

    public string ValidateExposureTimeEdit()
    {
        // Checks the text against 10 to 500 ms and returns an error message or null.
        var error = SoftwareCommon.Utilities.Number.Validate(ExposureTimeEdit, "ms", min: 10, max: MaxExposureTime);
        if (error != null) return error;

        // With pivoting on, 20 passes the range check above but fails here, while 30 or more
        // passes.
        if (SoftwareCommon.Utilities.Number.ParseIntArithmetic(ExposureTimeEdit) < MinExposureTimeForPivoting && PivotingEdit)
            return $"Pivoting requires a minimum exposure time of {MinExposureTimeForPivoting} ms.";
        return null;
    }

    public string ValidateRangeEdit()
    {
        // In full-FOV mode the range text is ignored and any content is accepted.
        if (IsRangeFullFOVEdit) return null;
        return SoftwareCommon.Utilities.Number.Validate(RangeEdit, "µm", min: 0, max: 1000);
    }

    public string ValidateOffset1Edit()
    {
        // Both offsets accept −50 to 50 µm under identical bounds.
        return SoftwareCommon.Utilities.Number.Validate(Offset1Edit, "µm", min: -50, max: 50);
    }

    public string ValidateOffset2Edit()
    {
        return SoftwareCommon.Utilities.Number.Validate(Offset2Edit, "µm", min: -50, max: 50);
    }
}
