/*
 * Edits a region user setting through string fields, one per model property. Each field is
 * registered with a validator and with the fields to revalidate when it changes.
 * LoadModelToEdition formats model values into the fields, and SaveToModel parses them back before
 * the base save. The validators depend on region type: Point and Line skip some checks. For other
 * types, the step size check ties height, step size, exposure and width together.
 */
using System;
using System.Collections.Immutable;
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Extensions;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace Photomanipulation.UI
{
    public class RegionSettingsViewModel : UserSettingsItemViewModel<RegionUserSettings>
    {
        /// <summary>
        /// Names of every RegionType member, used for offering type choices; ValidateTypeEdit
        /// rejects any text that does not parse back to one of them.
        /// </summary>
        public static readonly IImmutableList<string> RegionTypes =
            Enum.GetNames(typeof(RegionType)).ToImmutableList();

        public RegionSettingsViewModel(RegionUserSettings model, AppServices services) : base(model, services)
        {
            // Each list names the edits whose checks read this value. Step size reads type, width,
            // height and exposure time, and rotation and exposure time read type.
            RegisterProperty(nameof(TypeEdit), ValidateTypeEdit, [nameof(WidthEdit),
                nameof(HeightEdit), nameof(StepSizeEdit), nameof(RotationEdit), nameof(ExposureTimeEdit)]);
            RegisterProperty(nameof(WidthEdit), ValidateWidthEdit, [nameof(StepSizeEdit)]);
            RegisterProperty(nameof(HeightEdit), ValidateHeightEdit, [nameof(StepSizeEdit)]);
            RegisterProperty(nameof(StepSizeEdit), ValidateStepSizeEdit);
            RegisterProperty(nameof(RotationEdit), ValidateRotationEdit);
            RegisterProperty(nameof(ExposureTimeEdit), ValidateExposureTimeEdit, [nameof(StepSizeEdit)]);
            RegisterProperty(nameof(RepetitionsEdit), ValidateRepetitionsEdit);
        }

        private string _typeEdit;
        private string _widthEdit;
        private string _heightEdit;
        private string _stepSizeEdit;
        private string _rotationEdit;
        private string _exposureTimeEdit;
        private string _repetitionsEdit;

        public string TypeEdit
        {
            get => _typeEdit;
            set
            {
                // Equal text returns early, so SetEditionProperty runs only on an actual change.
                if (_typeEdit == value) return;
                SetEditionProperty(nameof(TypeEdit), ref _typeEdit, value);
            }
        }

        public string WidthEdit
        {
            get => _widthEdit;
            set
            {
                if (_widthEdit == value) return;
                SetEditionProperty(nameof(WidthEdit), ref _widthEdit, value);
            }
        }

        public string HeightEdit
        {
            get => _heightEdit;
            set
            {
                if (_heightEdit == value) return;
                SetEditionProperty(nameof(HeightEdit), ref _heightEdit, value);
            }
        }

        public string StepSizeEdit
        {
            get => _stepSizeEdit;
            set
            {
                if (_stepSizeEdit == value) return;
                SetEditionProperty(nameof(StepSizeEdit), ref _stepSizeEdit, value);
            }
        }

        public string RotationEdit
        {
            get => _rotationEdit;
            set
            {
                if (_rotationEdit == value) return;
                SetEditionProperty(nameof(RotationEdit), ref _rotationEdit, value);
            }
        }

        public string ExposureTimeEdit
        {
            get => _exposureTimeEdit;
            set
            {
                if (_exposureTimeEdit == value) return;
                SetEditionProperty(nameof(ExposureTimeEdit), ref _exposureTimeEdit, value);
            }
        }

        public string RepetitionsEdit
        {
            get => _repetitionsEdit;
            set
            {
                if (_repetitionsEdit == value) return;
                SetEditionProperty(nameof(RepetitionsEdit), ref _repetitionsEdit, value);
            }
        }

        /// <summary>
        /// Width, height and step size go through ParseDoubleArithmetic, while rotation, exposure
        /// time and repetitions use plain double.Parse and int.Parse. The base save runs after the
        /// model holds all new values.
        /// </summary>
        protected override void SaveToModel()
        {
            Model.Type = Enum.Parse<RegionType>(TypeEdit);
            Model.Width = WidthEdit.ParseDoubleArithmetic();
            Model.Height = HeightEdit.ParseDoubleArithmetic();
            Model.StepSize = StepSizeEdit.ParseDoubleArithmetic();
            Model.Rotation = double.Parse(RotationEdit);
            Model.ExposureTime = int.Parse(ExposureTimeEdit);
            Model.Repetitions = int.Parse(RepetitionsEdit);

            base.SaveToModel();
        }

        /// <summary>
        /// Width, height and step size show at most one decimal and rotation none, so a width of
        /// 12.34 appears as "12.3".
        /// </summary>
        protected override void LoadModelToEdition()
        {
            TypeEdit = Convert.ToString(Model.Type);
            WidthEdit = $"{Model.Width:0.#}";
            HeightEdit = $"{Model.Height:0.#}";
            StepSizeEdit = $"{Model.StepSize:0.#}";
            RotationEdit = $"{Model.Rotation:0}";
            ExposureTimeEdit = Convert.ToString(Model.ExposureTime);
            RepetitionsEdit = Convert.ToString(Model.Repetitions);

            base.LoadModelToEdition();
        }

        private string ValidateTypeEdit()
        {
            if (!Enum.TryParse(TypeEdit, out RegionType type)) return "Not supported region type.";
            return null;
        }

        private string ValidateWidthEdit()
        {
            // Point regions have no width, so any text passes.
            if (TypeEdit == nameof(RegionType.Point)) return null;
            return WidthEdit.ValidateArithmetic("μm", 1, minValue: 0.1, maxValue: 200.0);
        }

        private string ValidateHeightEdit()
        {
            // Point and Line regions have no height.
            if (TypeEdit == nameof(RegionType.Point) || TypeEdit == nameof(RegionType.Line)) return null;
            return HeightEdit.ValidateArithmetic("μm", 1, minValue: 0.1, maxValue: 200.0);
        }

        private string ValidateStepSizeEdit()
        {
            // Step size matters only for area types; Point and Line skip every check below.
            if (TypeEdit == nameof(RegionType.Point) || TypeEdit == nameof(RegionType.Line)) return null;

            double? height = null;
            // Height counts only when it is valid itself; otherwise the step size is checked
            // against the fixed cap alone.
            if (ValidateHeightEdit() == null) height = HeightEdit.ParseDoubleArithmetic();

            double maxStepSize = height ?? 200.0;
            // The upper bound is the height capped at 30: a height of 10 allows at most 10, while
            // a height of 50 or an invalid height allows 30.
            maxStepSize = Math.Min(maxStepSize, 30.0);
            string result = StepSizeEdit.ValidateArithmetic("μm", 1, minValue: 0.1,
                maxValue: maxStepSize);
            if (result != null) return result;
            if (height == null) return null;
            double stepSize = StepSizeEdit.ParseDoubleArithmetic();

            // The remainder is taken in decimal because doubles leave binary residue; for example,
            // 0.3 % 0.1 is not zero as a double.
            if ((decimal)height % (decimal)stepSize != decimal.Zero)
                return "Height must be a multiple of step size.";

            // Height 10 with step 0.5 gives 20 lines, within the limit of 100.
            int completeLines = (int)Math.Round((double)height / stepSize);
            if (completeLines > 100) return "The number of lines (height / step size) must be less than or equal to 100.";

            // An invalid exposure is reported by its own validator, so this check stops here
            // without an error; the width check below does the same.
            if (ValidateExposureTimeEdit() != null) return null;
            int completeExposure = ExposureTimeEdit.ParseIntArithmetic();
            // 200 ms over 10 lines gives 20 ms per line, inside the 1 to 300 range.
            double exposurePerLine = (double)completeExposure / completeLines;
            if (exposurePerLine < 1 || exposurePerLine > 300)
                return "The exposure time per line must be between 1 ms and 300 ms.";

            if (ValidateWidthEdit() != null) return null;
            double width = WidthEdit.ParseDoubleArithmetic();

            // A rectangle line spans the full width, and an ellipse line is the chord at its
            // centre height; any other type leaves the distance at zero.
            double totalDistance = 0;

            switch (TypeEdit)
            {
                case nameof(RegionType.Rectangle):
                    totalDistance = width * completeLines;
                    break;
                case nameof(RegionType.Ellipse):
                    for (int i = 0; i < completeLines; i++)
                    {
                        double y = (i + 0.5) * stepSize - (double)height / 2;
                        double lineLenght = Math.Sqrt(1 - Math.Pow(y / ((double)height / 2), 2)) * width;
                        totalDistance += lineLenght;
                    }

                    break;
            }

            // Speed is path length over total exposure: a 10 μm wide, 10-line rectangle at 200 ms
            // covers 100 μm, which gives 0.5 μm/ms.
            if (totalDistance / completeExposure > 30.0)
                return "The speed of the laser must be less than or equal to 30 μm/ms.";

            return null;
        }

        private string ValidateRotationEdit()
        {
            // Point regions have no rotation; other types take whole values from 0 to 179.
            if (TypeEdit == nameof(RegionType.Point)) return null;
            return RotationEdit.Validate("μm", maxDecimals: 0, minValue: 0, maxValue: 179);
        }

        private string ValidateExposureTimeEdit()
        {
            // Exposure must be at least 5 ms. Point and Line are capped at 300 ms, while Rectangle
            // and Ellipse have no cap here because the step size check limits their time per line.
            int? maxValue = 300;
            if (TypeEdit == nameof(RegionType.Rectangle) || TypeEdit == nameof(RegionType.Ellipse))
                maxValue = null;
            return ExposureTimeEdit.Validate("ms", 0, minValue: 5, maxValue: maxValue);
        }

        private string ValidateRepetitionsEdit()
        {
            return RepetitionsEdit.Validate("", 0, minValue: 1, maxValue: 10);
        }
    }
}
