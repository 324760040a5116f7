using MicroscopeCommon.Models.Commands;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using System;
using System.ComponentModel;
using System.Threading;

namespace Photomanipulation.Models.Commands
{
    /// <summary>
    /// A command that sets the name and parameter values of a region settings item.
    /// </summary>
    internal class SetRegionCommand : BaseCommand<PhotomanipulationComponent>
    {
        /// <summary>
        /// Gets the name of the source region settings item to be modified..
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets the new name value; OR null if the source item is not to be renamed.
        /// </summary>
        [DefaultValue(null)]
        public string? NewName { get; init; }

        /// <summary>
        /// Gets the new region type; OR null if the source item's type is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public RegionType? Type { get; init; }

        /// <summary>
        /// Gets the new width value in the range 0 to 200 inclusive; OR null if the source item's Width value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public double? Width { get; init; }

        /// <summary>
        /// Gets the new height value in the range 0 to 200 inclusive; OR null if the source item's Height value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public double? Height { get; init; }

        /// <summary>
        /// Gets the new step size value; OR null if the source item's StepSize value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public double? StepSize { get; init; }

        /// <summary>
        /// Gets the new rotation value in the range 0 to 179 inclusive; OR null if the source item's Rotation value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public double? Rotation { get; init; }

        /// <summary>
        /// Gets the new exposure time value of at least 5 (at most 300 for point and line regions); OR null if the source item's ExposureTime value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public int? ExposureTime { get; init; }

        /// <summary>
        /// Gets the new repetitions value in the range 1 to 10 inclusive; OR null if the source item's Repetitions value is not to be changed.
        /// </summary>
        [DefaultValue(null)]
        public int? Repetitions { get; init; }

        /// <summary>
        /// Gets the value indicating whether only the stored settings item is updated (false),
        /// OR the active settings item is updated as well (true).
        /// </summary>
        [DefaultValue(false)]
        public bool ApplyNow { get; init; }

        /// <summary>
        /// Applies the command and returns a response.
        /// </summary>
        /// <param name="source">The source object to which the command is to be applied.</param>
        /// <param name="ct">A cancellation token that cancels the operation before it completes.</param>
        /// <returns>A response resulting from the command's application.</returns>
        public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
        {
            // Find the specified settings item.
            RegionUserSettings? regionSettings = source.RegionSettings.GetItem(Name);
            if (regionSettings == null)
                return new BaseResponse($"Region settings '{Name}' does not exist.");

            // Check name length.
            if (NewName != null)
            {
                // The active item is looked up by Name, so renaming and applying in one command is
                // refused.
                if (ApplyNow)
                    return new BaseResponse($"Changing the name of region settings is not allowed when ApplyNow is true.");

                // A non-null result is the error message to return.
                string? nameCheck = UserSettingsItem.ValidateName(source.RegionSettings.Names, Name, NewName);
                if (nameCheck != null)
                    return new BaseResponse(nameCheck);
            }

            // Check parameter validity.
            RegionType type = Type ?? regionSettings.Type;
            // For Rectangle and Ellipse the maximum becomes null. Comparing with null is false, so
            // those types get no upper bound here.
            int? maxExposureTime = 300;
            if (type == RegionType.Rectangle || type == RegionType.Ellipse)
                maxExposureTime = null;
            // Lifted comparisons on a null value are false, so an omitted parameter skips its
            // range check. The same holds for the checks below.
            if (Width < 0 || Width > 200)
                return new BaseResponse($"Width value '{Width!.Value}' must be between 0 and 200 micrometers.");
            if (Height < 0 || Height > 200)
                return new BaseResponse($"Height value '{Height!.Value}' must be between 0 and 200 micrometers.");
            // All validation finishes before anything is written, so a failing stored check leaves
            // the item unchanged.
            string? stepSizeCheck = CheckStepSize(regionSettings);
            if (stepSizeCheck != null)
                return new BaseResponse(stepSizeCheck);
            if (Rotation < 0 || Rotation > 179)
                return new BaseResponse($"Rotation value '{Rotation!.Value}' must be between 0 and 179 degree.");
            if (ExposureTime < 5 || ExposureTime > maxExposureTime)
                return new BaseResponse($"Exposure time value '{ExposureTime!.Value}' must be between 5 and 300 milliseconds.");
            if (Repetitions < 1 || Repetitions > 10)
                return new BaseResponse($"Repetitions value '{Repetitions!.Value}' must be between 1 and 10.");

            // Update the source item according to the properties.
            lock (regionSettings.ObjectLock)
            {
                if (NewName != null) regionSettings.Name = NewName;
                if (Type.HasValue) regionSettings.Type = Type.Value;
                if (Width.HasValue) regionSettings.Width = Width.Value;
                if (Height.HasValue) regionSettings.Height = Height.Value;
                if (StepSize.HasValue) regionSettings.StepSize = StepSize.Value;
                if (Rotation.HasValue) regionSettings.Rotation = Rotation.Value;
                if (ExposureTime.HasValue) regionSettings.ExposureTime = ExposureTime.Value;
                if (Repetitions.HasValue) regionSettings.Repetitions = Repetitions.Value;
            }

            // If specified, update the active item according to the properties as well.
            if (ApplyNow)
            {
                // Find the specified settings item.
                RegionUserSettings? activeRegionSettings = source.GetActiveRegionSettings(Name);
                // By this point the stored item has already been updated. This return does not
                // undo that change.
                if (activeRegionSettings == null)
                    return new BaseResponse($"Active region settings '{Name}' does not exist.");

                // Check parameter validity.
                string? stepSizeCheck2 = CheckStepSize(activeRegionSettings);
                if (stepSizeCheck2 != null)
                    return new BaseResponse(stepSizeCheck2);

                // Update the source item according to the properties.
                lock (activeRegionSettings.ObjectLock)
                {
                    if (Type.HasValue) activeRegionSettings.Type = Type.Value;
                    if (Width.HasValue) activeRegionSettings.Width = Width.Value;
                    if (Height.HasValue) activeRegionSettings.Height = Height.Value;
                    if (StepSize.HasValue) activeRegionSettings.StepSize = StepSize.Value;
                    if (Rotation.HasValue) activeRegionSettings.Rotation = Rotation.Value;
                    if (ExposureTime.HasValue) activeRegionSettings.ExposureTime = ExposureTime.Value;
                    if (Repetitions.HasValue) activeRegionSettings.Repetitions = Repetitions.Value;
                }
            }

            return new BaseResponse();
        }

        /// <summary>
        /// Checks the parameter validity of the step size.
        /// </summary>
        /// <param name="regionSettings">The source item.</param>
        /// <returns>A checl message; OR null if the check passes.</returns>
        private string? CheckStepSize(RegionUserSettings regionSettings)
        {
            // Calculate the relevant parameter values.
            RegionType type = Type ?? regionSettings.Type;
            // Values not supplied by the command fall back to the item's current values, so the
            // combination is checked as it would be after the update.
            double stepSize = StepSize ?? regionSettings.StepSize;
            double height = Height ?? regionSettings.Height;
            double width = Width ?? regionSettings.Width;
            int exposureTime = ExposureTime ?? regionSettings.ExposureTime;

            // Check the validity of the step size and the implied number of lines.
            double maxStepSize = Math.Min(height, 30);
            if (stepSize <= 0 || stepSize > maxStepSize)
                return $"Step size value '{stepSize}' must be between 0 and {maxStepSize} micrometers.";
            // The remainder is taken in decimal because double remainders of values like 0.3 and
            // 0.1 are not exactly 0. Height 10 and step 0.5 pass.
            if ((decimal)height % (decimal)stepSize != 0)
                return $"Height value '{height}' must be divisible by step size value '{stepSize}'.";
            // Rounding absorbs double division error so that, for example, a 19.9999 result counts
            // as 20 lines rather than truncating to 19.
            int lineCount = (int)Math.Round(height / stepSize);
            if (lineCount > 100)
                return $"The number of lines calculated from height and step size values must not exceed 100. Currently calculated line count is {lineCount}.";

            // Check if there is enough exposure time for each line.
            double exposureTimePerLine = (double)exposureTime / lineCount;
            // Total exposure is spread over all lines. Exposure 50 over 20 lines gives 2.5 ms per
            // line.
            if (exposureTimePerLine < 1 || exposureTimePerLine > 300)
                return "The exposure time per line must be between 1 ms and 300 ms.";

            // Calculate the total length of the path and check if the speed of scanning exceeds the laser's maximum speed.
            double pathLength = 0;
            // Point and Line regions leave pathLength at 0, so the speed check never rejects them.
            switch (type)
            {
                case RegionType.Rectangle:
                    // Every line of a rectangle is scanned across its full width.
                    pathLength = width * lineCount;
                    break;
                case RegionType.Ellipse:
                    for (int i = 0; i < lineCount; ++i)
                    {
                        // Line centres sit half a step inside each band. Height 10 and step 5 give
                        // dy values of -2.5 and 2.5 from the centre.
                        double dy = (i + 0.5) * stepSize - (height / 2); // Vertical distance between the ellipse center and the current line.
                        // Chord width of the ellipse at offset dy, scaled by the full width. At dy
                        // = 0 this is the whole width, and it shrinks towards the top and bottom
                        // edges.
                        double dx = Math.Sqrt(1 - Math.Pow(dy / (height / 2), 2)) * (width); // Horizontal extent of the ellipse at the current line.
                        pathLength += dx;
                    }
                    break;
            }
            // Speed is path length in micrometres per millisecond of exposure. Width 100 with 20
            // lines gives 2000 µm over 50 ms, which is 40 µm/ms and is rejected.
            if (pathLength / exposureTime > 30)
                return "The speed of the laser must be less than or equal to 30 μm/ms.";
            return null;
        }
    }
}
