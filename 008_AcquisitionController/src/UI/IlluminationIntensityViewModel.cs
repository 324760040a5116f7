/*
 * Edits the intensity of one named illumination. It holds a fixed name and label, starts at "0",
 * and validates the text as a percentage.
 */
using SoftwareCommon.UI.Core;

namespace AcquisitionController.UI;

public class IlluminationIntensityViewModel : BaseEditionViewModel
{
    private string _intensity = "0";
    
    public IlluminationIntensityViewModel(string name, string label) : base(null)
    {
        Name = name;
        Label = label;
        RegisterProperty(nameof(IntensityEdit), ValidateIntensityEdit);
    }

    public string Name { get; }

    public string Label { get; }

    public string IntensityEdit
    {
        get => _intensity;
        set
        {
            // The equality guard skips SetEditionProperty when the text is unchanged.
            if(_intensity == value) return;
            SetEditionProperty(nameof(IntensityEdit), ref _intensity, value);
        }
    }

    private string ValidateIntensityEdit()
    {
        return SoftwareCommon.Utilities.Number.ValidateArithmetic(IntensityEdit, "%", 1, 1, 100, true);
    }
}
