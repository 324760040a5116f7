/*
 * Display row for one illumination setting. It keeps the branch number and, whenever the device
 * model changes, looks up the first base offsets entry for that branch and turns its four scanner
 * offsets into text. Settings that share a branch show the same values. The scanner offset
 * properties hold only display strings; nothing here writes them back to the model.
 */
using IlluminationModule.Models;
using IlluminationModule.Services.Devices;
using SoftwareCommon.UI.Core;
using System.Linq;

namespace IlluminationModule.UI.BaseOffsetsWindow
{
    public class IlluminationBaseOffsetsViewModel : BaseEditionViewModel<IlluminationModuleDevice>
    {
        private readonly int _branch;
        private string _scanner1Offset;
        private string _scanner2Offset;
        private string _scanner3Offset;
        private string _scanner4Offset;

        public IlluminationBaseOffsetsViewModel(IlluminationModuleDevice model, string illuminationSettings, int branch) : base(model)
        {
            IlluminationSettings = illuminationSettings;
            _branch = branch;
        }

        public string IlluminationSettings { get; }

        public string Scanner1Offset
        {
            get => _scanner1Offset;
            set
            {
                // Returning early on equal text avoids raising a change notification for an
                // unchanged value.
                if (_scanner1Offset == value)
                    return;
                SetProperty(nameof(Scanner1Offset), ref _scanner1Offset, value);
            }
        }

        public string Scanner2Offset
        {
            get => _scanner2Offset;
            set
            {
                if (_scanner2Offset == value)
                    return;
                SetProperty(nameof(Scanner2Offset), ref _scanner2Offset, value);
            }
        }

        public string Scanner3Offset
        {
            get => _scanner3Offset;
            set
            {
                if (_scanner3Offset == value)
                    return;
                SetProperty(nameof(Scanner3Offset), ref _scanner3Offset, value);
            }
        }

        public string Scanner4Offset
        {
            get => _scanner4Offset;
            set
            {
                if (_scanner4Offset == value)
                    return;
                SetProperty(nameof(Scanner4Offset), ref _scanner4Offset, value);
            }
        }

        protected override void OnModelChanged()
        {
            base.OnModelChanged();

            // If no entry matches the branch, baseOffsets is null and all four offsets show N/A.
            BaseOffsets baseOffsets = Model.BaseOffsets.FirstOrDefault(o => o.Branch == _branch);

            // The format keeps up to four decimals and appends a literal V: 1.23456 becomes
            // 1.2346V, and 2 becomes 2V.
            Scanner1Offset = baseOffsets?.Scanner1Offset.ToString("0.####V") ?? "N/A";
            Scanner2Offset = baseOffsets?.Scanner2Offset.ToString("0.####V") ?? "N/A";
            Scanner3Offset = baseOffsets?.Scanner3Offset.ToString("0.####V") ?? "N/A";
            Scanner4Offset = baseOffsets?.Scanner4Offset.ToString("0.####V") ?? "N/A";
        }
    }
}
