using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Devices.Models;
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using System.Collections.Immutable;

namespace AcquisitionController.Services.Devices.Utilities;

/// <summary>
/// Helper class to generate acquisition commands for the different types of acquisitions.
/// </summary>
/// <remarks>
/// These methods are static because the Zaber AC3 does not store any state info on the host computer.<br/>
/// This means that we could recover from a connection loss if we were able to create the same commands as the previous execution.<br/>
/// Also this way, the methods doesn't have access to the members of the device instance, leaving less room for mistakes,<br/>
/// and a clear input-output pattern (only useful members are given to the method).
/// </remarks>
internal static class AcquisitionCommandsHelper
{
    /// <summary>
    /// Number of scanners (each scanner has a horizontal and a vertical mirror).
    /// </summary>
    private const int ScannerCount = 4;

    /// <summary>
    /// Duration of a single command step (in microseconds).
    /// </summary>
    private const int TickDuration = 5;

    /// <summary>
    /// Duration of the longest part of the sequence (in microseconds).
    /// </summary>
    private const int MaxCommandDuration = 300_000;

    /// <summary>
    /// Duration of the preparation scan when changing illumination (in microseconds).
    /// </summary>
    private const int PrepareScanInterIllumDuration = 4_000;

    /// <summary>
    /// Duration of the preparation scan when changing angle (in microseconds).
    /// </summary>
    private const int PrepareScanInterAngleDuration = 2_000;

    /// <summary>
    /// Duration of the scanners stabilization during preparation scan (in microseconds).
    /// </summary>
    private const int PrepareScannersStabilizationDuration = 1_000;

    /// <summary>
    /// Duration of the start of the photomanipulation sequence (in microseconds).
    /// </summary>
    private const int PhotomanStartDuration = 300_000;

    /// <summary>
    /// Duration of the photomanipulation sequence steps (in microseconds).
    /// </summary>
    private const int PhotomanInterStepDuration = 1_000;

    /// <summary>
    /// Duration of the end of the photomanipulation sequence (in microseconds).
    /// </summary>
    private const int PhotomanEndDuration = 100_000;

    /// <summary>
    /// Delay between the start of the scanning and the illumination triggering (in microseconds).
    /// </summary>
    private const int LaserDelay = 250;

    /// <summary>
    /// Number of pulses in a single line.
    /// </summary>
    private const int Pulses = 5;

    /// <summary>
    /// Width of a single pulse (relative to scan range).
    /// </summary>
    private const double PulseWidth = 0.2;

    /// <summary>
    /// Minimum exposure time for scan imaging (in microseconds).
    /// </summary>
    private const int MinScanImagingExposureTime = 5_000;

    /// <summary>
    /// Minimum number of unique angles for pivoting.
    /// </summary>
    private const int MinPivotingAngleCount = 3;

    /// <summary>
    /// Maximum number of unique angles for pivoting.
    /// </summary>
    private const int MaxPivotingAngleCount = 5;

    /// <summary>
    /// Reference magnification for mirror illumination Z translation.
    /// </summary>
    private const int ReferenceMagnification = 10;

    /// <summary>
    /// Reference refractive index for objective magnification factor.
    /// </summary>
    private const double ReferenceRefractiveIndex = 1.333;

    /// <summary>
    /// Reference magnification for photomanipulation scanners.
    /// </summary>
    private const int PhotomanReferenceMagnification = 25;

    /// <summary>
    /// Conversion factor from degrees to radians.
    /// </summary>
    private const double DegreeToRadian = Math.PI / 180;

    /// <summary>
    /// Photomanipulation external illumination name.
    /// </summary>
    public const string PhotomanExternalIlluminationName = "PhotomanipulationExternal";

    /// <summary>
    /// Generates the acquisition commands for scan imaging.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="objectiveSettings">Settings related to the objectives.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="exposureTime">Camera exposure time [ms].</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="illumParameters">The parameters for the different illumination triggering steps.</param>
    /// <param name="isPivotingEnabled">A value indicating whether the illumination angle should be pivoted or not.</param>
    /// <param name="isPulsedIllumEnabled">A value indicating whether the illumination should be pulsed or not.</param>
    /// <param name="illuminationMagnification">Objective magnification used for illumination.</param>
    /// <param name="refractiveIndex">Sample’s refractive index.</param>
    /// <param name="scanRange">Scan range X (in um).</param>
    /// <returns>An immutable list of commands and the scannners voltage resulting from commands generation.</returns>
    public static (AcquisitionCommands commands, IImmutableList<double> newScannersVoltage) GenerateAcquisitionCommands(
        AcquisitionControllerComponentSettings settings,
        AcquisitionControllerDeviceObjectiveSettings objectiveSettings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableSet<byte> usedCameras,
        int exposureTime,
        IImmutableDictionary<string, double> illuminationIntensities,
        IImmutableList<IlluminationParameters> illumParameters,
        bool isPivotingEnabled,
        bool isPulsedIllumEnabled,
        double illuminationMagnification,
        double refractiveIndex,
        double scanRange)
    {
        // Exposure arrives in milliseconds and is converted once here. Every later duration in
        // this method is in microseconds.
        var commands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        // Convert exposure time to microseconds.
        exposureTime *= 1000;

        // Check if there are no illumination parameters.
        if (illumParameters.Count == 0)
        {
            // Prepare the scan with the current scanners voltage.
            PrepareScan(
                ref commands,
                settings,
                true,
                true,
                currentScannersVoltage,
                currentScannersVoltage,
                usedCameras,
                illuminationIntensities,
                false);

            // Generate no illumination scan imaging commands.
            ScanImaging(
                ref commands,
                settings,
                currentScannersVoltage,
                currentScannersVoltage,
                usedCameras,
                exposureTime,
                illuminationIntensities,
                false,
                isPulsedIllumEnabled,
                scanRange);
        }
        else
        {
            // Compute the exposure time for each illumination (in microseconds).
            var exposurePerIllum = exposureTime / illumParameters.Count;

            // Generate the commands for each illumination.
            for (var i = 0; i < illumParameters.Count; i++)
            {
                // Get the pivoting angles.
                var pivotingAngles = GetPivotingAngles(isPivotingEnabled, exposurePerIllum, illumParameters[i]);

                // Compute the exposure time per angle.
                var exposurePerAngle = exposurePerIllum / pivotingAngles.Count;

                // Make sure the exposure time per angle is valid for camera.
                var validExposurePerAngle = ToValidDuration(exposurePerAngle);

                // Generate the commands for each angle.
                for (var j = 0; j < pivotingAngles.Count; j++)
                {
                    // Update the illumination parameters with the current angle.
                    var illumParam = illumParameters[i] with { RotationX = pivotingAngles[j] };

                    // Check if we are scanning backward (from even positions to odd positions).
                    var isBackward = j % 2 == 1;

                    // Compute the scanners voltages for the current scan imaging step.
                    var (scannerVoltage, scanBcakwarVoltage) = GetScannersVoltagesForScanImaging(
                        settings,
                        objectiveSettings,
                        illumParam,
                        illuminationMagnification,
                        refractiveIndex,
                        scanRange,
                        isBackward);

                    // Check if we are generating more than one illumination or more than one angle.
                    var isFirstIllum = i == 0;
                    // Selects the preparation duration in PrepareScan. The very first step waits
                    // for the camera readout time, a new illumination waits 4 ms, and every
                    // further angle waits 2 ms.
                    var isFirstAngle = j == 0;

                    // Generate the prepare scan commands.
                    PrepareScan(
                        ref commands,
                        settings,
                        isFirstIllum,
                        isFirstAngle,
                        currentScannersVoltage,
                        scannerVoltage,
                        usedCameras,
                        illuminationIntensities,
                        true);

                    // Update the scanners voltage target to the current value.
                    currentScannersVoltage = scannerVoltage;

                    // Generate the scan imaging commands.
                    ScanImaging(
                        ref commands,
                        settings,
                        currentScannersVoltage,
                        scanBcakwarVoltage,
                        usedCameras,
                        validExposurePerAngle,
                        illuminationIntensities,
                        true,
                        isPulsedIllumEnabled,
                        scanRange);

                    // Update the scanners voltage target to the current value.
                    currentScannersVoltage = scanBcakwarVoltage;
                }
            }
        }

        // Generate the commands for the program end.
        ProgramEnd(
            ref commands,
            settings,
            currentScannersVoltage,
            usedCameras,
            illuminationIntensities);

        // The caller must keep the returned voltages and pass them back as the current voltages
        // next time, because every move ramps from the given current value.
        return (commands, currentScannersVoltage);
    }

    /// <summary>
    /// Generates the acquisition commands for photomanipulation preparation.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="photomanParam">Photomanipulation parameters.</param>
    /// <returns>An immutable list of commands and the scanners voltage resulting from commands generation.</returns>
    public static (AcquisitionCommands commands, IImmutableList<double> newScannersVoltage) GeneratePhotomanStartCommands(
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        PhotomanParameters photomanParam)
    {
        // Initialize the AcquisitionCommands object.
        var commands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        // Compute new scanners voltage.
        IImmutableList<double> newScannersVoltage = ImmutableList.Create(
            photomanParam.Scanner1Offset,
            photomanParam.Scanner2Offset,
            photomanParam.Scanner3Offset,
            photomanParam.Scanner4Offset);

        // Generate the primary photomanipulation commands.
        PhotomanStart(
            ref commands,
            settings,
            currentScannersVoltage,
            newScannersVoltage);

        // The start block leaves the scanners at the photomanipulation offsets. These are returned
        // so that the scan block ramps from there.
        currentScannersVoltage = newScannersVoltage;

        // Generate the commands for the program end.
        ProgramEnd(
            ref commands,
            settings,
            currentScannersVoltage,
            ImmutableHashSet<byte>.Empty,
            ImmutableDictionary<string, double>.Empty,
            true);

        return (commands, currentScannersVoltage);
    }

    /// <summary>
    /// Generates the acquisition commands for scan photomanipulation.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="photomanParam">Photomanipulation parameters.</param>
    /// <param name="regionSettings">The region user settings.</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="detectionMagnification">Detection objective magnification used.</param>
    /// <returns>An immutable list of commands and the scanners voltage resulting from commands generation.</returns>
    public static (IImmutableList<AcquisitionCommands> commands, IImmutableList<double> newScannersVoltage) GenerateScanPhotomanCommands(
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableSet<byte> usedCameras,
        PhotomanParameters photomanParam,
        RegionUserSettings regionSettings,
        IImmutableDictionary<string, double> illuminationIntensities,
        double detectionMagnification)
    {
        // Initialize the result builder.
        var resultBuilder = ImmutableArray<AcquisitionCommands>.Empty.ToBuilder();

        // Compute the photomanipulation steps for this region.
        var photomanSteps = GetScannersVoltagesForScanPhotoman(settings, photomanParam, regionSettings, detectionMagnification);

        // Extract first and last scanners voltage for later use.
        var firstScannersVoltage = photomanSteps[0].scannersVoltage;
        // Every repetition starts at the first step voltage and ends at the last one. The next
        // repetition's preparation move therefore ramps from the last back to the first.
        var lastScannersVoltage = photomanSteps[^1].scannersVoltage;

        // Initialize AcquisitionCommands for these photomanipulation steps.
        for (var i = 0; i < regionSettings.Repetitions; i++)
        {
            // Initialize the AcquisitionCommands object.
            var commands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

            // Set this variables to simplify readability.
            var isFirst = i == 0;
            // Only the final repetition turns the cameras off, so the cameras run across
            // consecutive repetitions.
            var isLast = i == regionSettings.Repetitions - 1;

            // Generate the preparation scan commands.
            PrepareScan(
                ref commands,
                settings,
                isFirst,
                true,
                currentScannersVoltage,
                firstScannersVoltage,
                usedCameras,
                illuminationIntensities,
                true,
                true);

            // The preparation scan ends on the first step voltage, so the sequence ramps from
            // there.
            currentScannersVoltage = firstScannersVoltage;

            // Generate the scan photomanipulation commands.
            ScanPhotoman(
                ref commands,
                settings,
                currentScannersVoltage,
                photomanSteps,
                usedCameras,
                illuminationIntensities);

            // After ScanPhotoman the scanners rest at the last step voltage.
            currentScannersVoltage = lastScannersVoltage;

            // Generate the commands for the program end.
            ProgramEnd(
                ref commands,
                settings,
                currentScannersVoltage,
                usedCameras,
                illuminationIntensities,
                true,
                isLast);

            // Each repetition is its own AcquisitionCommands object, presumably run back to back.
            resultBuilder.Add(commands);
        }

        // The returned voltage is the last step of the final repetition.
        return (resultBuilder.ToImmutable(), currentScannersVoltage);
    }

    /// <summary>
    /// Generates the acquisition commands for photomanipulation end.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <returns>An immutable list of commands and the scanners voltage resulting from commands generation.</returns>
    public static (AcquisitionCommands commands, IImmutableList<double> newScannersVoltage) GeneratePhotomanEndCommands(
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage)
    {
        // Initialize the AcquisitionCommands object.
        var commands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        // Photomanipulation end scanners voltage are fixed.
        var newScannersVoltage = ImmutableList.Create(0.0, 0.0, 0.0, 0.0);

        // Generate the primary photomanipulation commands.
        PhotomanEnd(
            ref commands,
            settings,
            currentScannersVoltage,
            newScannersVoltage);

        // The end block returns all scanners to 0 V.
        currentScannersVoltage = newScannersVoltage;

        // Generate the commands for the program end.
        ProgramEnd(
            ref commands,
            settings,
            currentScannersVoltage,
            ImmutableHashSet<byte>.Empty,
            ImmutableDictionary<string, double>.Empty,
            false);

        return (commands, currentScannersVoltage);
    }

    /// <summary>
    /// Gets the conversion factor from photomanipulation micrometer to analog output voltage.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="detectionMagnification">Detection objective magnification used.</param>
    /// <returns>The conversion factor from photomanipulation micrometer to analog output voltage.</returns>
    public static double GetPhotomanipulationUmToVFactor(AcquisitionControllerComponentSettings settings, double detectionMagnification)
        => settings.PhotomanScannerFactor * (detectionMagnification / PhotomanReferenceMagnification);

    /// <summary>
    /// Generates the preparation scan acquisition commands (start of each illumination and angle).
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="isFirstIllum">A value indicating whether this is the first illumination in the sequence.</param>
    /// <param name="isFirstAngle">A value indicating whether this is the first angle in the sequence.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="targetScannersVoltage">Target scanners analog output voltages [V].</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="hasIllumination">A value indicating whether the preparation scan has illumination.</param>
    /// <param name="photomanShutter">Photomanipulation DO signal (if null, no changes are made).</param>
    private static void PrepareScan(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        bool isFirstIllum,
        bool isFirstAngle,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<double> targetScannersVoltage,
        IImmutableSet<byte> usedCameras,
        IImmutableDictionary<string, double> illuminationIntensities,
        bool hasIllumination,
        bool? photomanShutter = null)
    {
        // Convert the camera readout time to microseconds.
        var cameraReadoutTime = settings.CameraReadoutTime * 1000;

        // Initialize the duration of the command.
        var duration = isFirstIllum
            ? isFirstAngle
                ? cameraReadoutTime
                : PrepareScanInterAngleDuration
            : isFirstAngle
                ? PrepareScanInterIllumDuration
                : PrepareScanInterAngleDuration;

        // To simplify the scanners move command for 1 millisecond, we move them in the first part of the preparation scan command,
        // then we move them in the opposite direction for 1 millisecond in the second part of the command.
        // Basically, we here check if there is a need to move them. If so, move them before the laser is activated.
        MoveScanners(
            ref commands,
            settings,
            currentScannersVoltage,
            targetScannersVoltage,
            duration - PrepareScannersStabilizationDuration);

        // Holds the target for the stabilization part. Together with the move above it, this fills
        // exactly the same duration as the trigger, intensity and camera entries of this step. The
        // step duration must therefore exceed PrepareScannersStabilizationDuration by more than
        // one tick.
        MoveScanners(
            ref commands,
            settings,
            targetScannersVoltage,
            targetScannersVoltage,
            PrepareScannersStabilizationDuration);

        // Turn the illumination triggers to false.
        SetIlluminationTriggers(
            ref commands,
            settings,
            illuminationIntensities,
            duration,
            false);

        // Set illumination intensities.
        SetIlluminationIntensities(
            ref commands,
            settings,
            illuminationIntensities,
            duration,
            hasIllumination);

        // Turn the cameras triggers to true.
        foreach (var cameraDO in usedCameras)
        {
            // The cameras are already triggered during the preparation scan. Together with the
            // scan step, the frame covers readout or transition time plus exposure.
            commands.AddDOCommand(cameraDO, duration, true);
        }

        // If the photomanipulation shutter is provided, send the command to open (or close).
        if (photomanShutter != null)
        {
            commands.AddDOCommand((byte)settings.PhotomanShutterDO, duration, photomanShutter.Value);
        }

        // Turn on the frame trigger to DAQ card.
        commands.AddDOCommand((byte)settings.FrameDOChannel, duration, true);
    }

    /// <summary>
    /// Generates the scan imaging acquisition commands.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="targetScannersVoltage">Target scanners analog output voltages [V].</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="exposureTime">Camera exposure time [µs].</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="hasIllumination">A value indicating whether the scan imaging scan has illumination.</param>
    /// <param name="isPulsedIllumEnabled">A value indicating whether the illumination should be pulsed or not.</param>
    /// <param name="scanRange">Scan range X (in um).</param>
    /// <exception cref="ArgumentException">If the exposure time is too short.</exception>
    private static void ScanImaging(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<double> targetScannersVoltage,
        IImmutableSet<byte> usedCameras,
        int exposureTime,
        IImmutableDictionary<string, double> illuminationIntensities,
        bool hasIllumination,
        bool isPulsedIllumEnabled,
        double scanRange)
    {
        // The minimum exposure is checked in microseconds. The message reports TickDuration rather
        // than the actual 5 ms limit.
        if (exposureTime < MinScanImagingExposureTime)
        {
            throw new ArgumentException($"Exposure time for scan imaging must be at least {TickDuration} ms to ensure the scanners do not move too fast, but got {exposureTime / 1000} ms.");
        }

        // Compute the duration of the scan imaging command with the delay between the laser and the actual scan.
        var laserDurationWithDelay = exposureTime + LaserDelay;

        // Move the scanners to the target position.
        MoveScanners(
            ref commands,
            settings,
            currentScannersVoltage,
            targetScannersVoltage,
            exposureTime);

        // Wait for light intensity stabilization.
        MoveScanners(
            ref commands,
            settings,
            targetScannersVoltage,
            targetScannersVoltage,
            LaserDelay);

        // Turn the illumination triggers to false during the stabilization.
        SetIlluminationTriggers(
            ref commands,
            settings,
            illuminationIntensities,
            LaserDelay,
            false);

        // Turn the illumination triggers according to pulsed illumination flag.
        if (isPulsedIllumEnabled)
        {
            SetPulsedIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                exposureTime,
                scanRange,
                hasIllumination);
        }
        else
        {
            SetIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                exposureTime,
                hasIllumination);
        }

        // Set illumination intensities.
        SetIlluminationIntensities(
            ref commands,
            settings,
            illuminationIntensities,
            laserDurationWithDelay,
            hasIllumination);

        // Turn on the cameras.
        foreach (var cameraDO in usedCameras)
        {
            commands.AddDOCommand(cameraDO, laserDurationWithDelay, true);
        }

        // Turn on the frame trigger to DAQ card.
        commands.AddDOCommand((byte)settings.FrameDOChannel, laserDurationWithDelay, true);
    }

    /// <summary>
    /// Generates the program end acquisition commands.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="photomanShutter">Photomanipulation DO signal (if null, no changes are made).</param>
    /// <param name="turnOffCameras">Value indicating whether cameras should be turned off (true) or on (false) at the end.</param>
    private static void ProgramEnd(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableSet<byte> usedCameras,
        IImmutableDictionary<string, double> illuminationIntensities,
        bool? photomanShutter = null,
        bool turnOffCameras = true)
    {
        // A single-tick closing step. It leaves all outputs in a defined state at the end of the
        // sequence.
        var endDuration = TickDuration;

        // Here we just move the scanners during TickDuration to a position we are sure they are good.
        // If we don't do that, the last sequence position is used for an infinite time.
        MoveScanners(
            ref commands,
            settings,
            currentScannersVoltage,
            currentScannersVoltage,
            endDuration);

        // Turn the illumination triggers to false.
        SetIlluminationTriggers(
            ref commands,
            settings,
            illuminationIntensities,
            endDuration,
            false);

        // Set illumination intensities to 0.
        SetIlluminationIntensities(
            ref commands,
            settings,
            illuminationIntensities,
            endDuration,
            false);

        // Turn the cameras triggers to false.
        foreach (var cameraDO in usedCameras)
        {
            // The cameras stay high when turnOffCameras is false. This lets the repeated
            // photomanipulation blocks keep the cameras running until the last repetition.
            commands.AddDOCommand(cameraDO, endDuration, !turnOffCameras);
        }

        // If the photomanipulation shutter is provided, send the command to open (or close).
        if (photomanShutter != null)
        {
            commands.AddDOCommand((byte)settings.PhotomanShutterDO, endDuration, photomanShutter.Value);
        }

        // Turn off the frame trigger.
        commands.AddDOCommand((byte)settings.FrameDOChannel, endDuration, false);
    }

    /// <summary>
    /// Generates the photomanipulation preparation command.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="scannersPhotomanCenterVoltage">Photomanipulation center scanner analog output voltages [V].</param>
    private static void PhotomanStart(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<double> scannersPhotomanCenterVoltage)
    {
        // Duration of photomanipulation sequence start.
        var duration = PhotomanStartDuration;

        // Move the scanners to the photomanipulation center position.
        MoveScanners(
            ref commands,
            settings,
            currentScannersVoltage,
            scannersPhotomanCenterVoltage,
            duration);

        // Open the photoactivation illumination shutter.
        commands.AddDOCommand((byte)settings.PhotomanShutterDO, duration, true);

        // Turn on the frame trigger.
        commands.AddDOCommand((byte)settings.FrameDOChannel, duration, true);
    }

    /// <summary>
    /// Generates the scan photomanipulation commands.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="scannersVoltagesSequence">A collection of durations and scanner voltages targets.</param>
    /// <param name="usedCameras">Cameras that are used in this acquisition setup (identified by their digital output number).</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    private static void ScanPhotoman(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<(int duration, bool DIOStatus, IImmutableList<double> scannersVoltage)> scannersVoltagesSequence,
        IImmutableSet<byte> usedCameras,
        IImmutableDictionary<string, double> illuminationIntensities)
    {
        // Compute the total duration of the photomanipulation sequence.
        var totalDuration = scannersVoltagesSequence.Sum(s => s.duration);

        // Generate the photomanipulation commands for each step.
        foreach (var (duration, DIOStatus, scannersVoltage) in scannersVoltagesSequence)
        {
            // Zero-duration steps, such as the first repositioning move of a Line, Grid or round
            // region, are skipped entirely. The next step then ramps directly from the previous
            // voltage to its own target, and its lit segment covers that move.
            if (duration != 0)
            {
                MoveScanners(
                    ref commands,
                    settings,
                    currentScannersVoltage,
                    scannersVoltage,
                    duration);

                currentScannersVoltage = scannersVoltage;

                // Lit steps get an extra hold of LaserDelay after the ramp. During that hold the
                // triggers are kept off first, matching the delay used in scan imaging.
                if (DIOStatus)
                {
                    MoveScanners(
                    ref commands,
                    settings,
                    currentScannersVoltage,
                    currentScannersVoltage,
                    LaserDelay);
                }

                if (DIOStatus)
                {
                    SetIlluminationTriggers(
                        ref commands,
                        settings,
                        illuminationIntensities,
                        LaserDelay,
                        false);
                }

                SetIlluminationTriggers(
                    ref commands,
                    settings,
                    illuminationIntensities,
                    duration,
                    DIOStatus);

                // totalDuration starts as the sum of the step durations. Adding LaserDelay for
                // each lit step keeps the camera, shutter, frame and intensity entries the same
                // length as the scanner and trigger timelines.
                if (DIOStatus)
                {
                    totalDuration += LaserDelay;
                }
            }
        }

        // Set the illumination intensities for photomanipulation.
        SetIlluminationIntensities(
            ref commands,
            settings,
            illuminationIntensities,
            totalDuration,
            true);

        // Turn on the cameras during the photomanipulation sequence.
        foreach (var cameraDO in usedCameras)
        {
            commands.AddDOCommand(cameraDO, totalDuration, true);
        }

        // Keep the photomanipulation laser shutter open during the photomanipulation sequence.
        commands.AddDOCommand((byte)settings.PhotomanShutterDO, totalDuration, true);

        // Turn on the frame trigger.
        commands.AddDOCommand((byte)settings.FrameDOChannel, totalDuration, true);
    }

    /// <summary>
    /// Generates the photomanipulation end commands.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="scannersCenterVoltage">Center scanner analog output voltages [V].</param>
    /// <remarks>We don't turn on each camera line, the user might want the original camera state back.</remarks>
    private static void PhotomanEnd(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<double> scannersCenterVoltage)
    {
        // Duration of photomanipulation sequence end.
        var duration = PhotomanEndDuration;

        MoveScanners(
            ref commands,
            settings,
            currentScannersVoltage,
            scannersCenterVoltage,
            duration);

        // Turn off the photoactivation illumination shutter.
        commands.AddDOCommand((byte)settings.PhotomanShutterDO, duration, false);

        // Turn on the frame trigger.
        commands.AddDOCommand((byte)settings.FrameDOChannel, duration, true);
    }

    /// <summary>
    /// Gets the scanners voltage for scan imaging acquisition commands.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="objectiveSettings">Settings related to the objectives.</param>
    /// <param name="illumParam">The illumination parameters.</param>
    /// <param name="illuminationMagnification">Objective magnification used for illumination.</param>
    /// <param name="refractiveIndex">Sample’s refractive index.</param>
    /// <param name="scanRange">Scan range X (in micrometer.</param>
    /// <param name="isBackward">Value indicating if the scanning is forward (false) or backward (true).</param>
    /// <returns>The scanners analog output voltages [V] for the forward and backward scanning.</returns>
    private static (IImmutableList<double> scannerVoltage, IImmutableList<double> scanBackwardVoltage) GetScannersVoltagesForScanImaging(
        AcquisitionControllerComponentSettings settings,
        AcquisitionControllerDeviceObjectiveSettings objectiveSettings,
        IlluminationParameters illumParam,
        double illuminationMagnification,
        double refractiveIndex,
        double scanRange,
        bool isBackward)
    {
        // Compute the X axis scaling factor due to illumination magnification.
        var xScalingFactor = settings.Scanner1Factor * (illuminationMagnification / ReferenceMagnification);

        // Compute the scaling factor due to objective magnification and refractive index mismatch.
        var zScalingFactor = settings.Scanner3Factor * (ReferenceMagnification * refractiveIndex / (illuminationMagnification * ReferenceRefractiveIndex));

        // Compute the direction of the scanning.
        var scanDir = illumParam.IsIllum1 ? 1 : -1;

        // Compute a value indicating if the illumination is on the left (-1) or right (+1) side.
        var illumDir = illumParam.IsIllum1 ? 1 : -1;

        // Compute the Illumination tilt based on scan range and illum.
        var illuminationTilt = illumParam.IsIllum1 ? objectiveSettings.Illumin1TiltFactor : objectiveSettings.Illumin2TiltFactor;

        // Compute the scanning range.
        var xStart = illumParam.TranslationX + (scanDir * scanRange / 2);
        // Illumination 1 scans from +range/2 to -range/2 around TranslationX, and illumination 2
        // scans the other way. Example: range 100 with TranslationX 0 gives 50 → -50 for
        // illumination 1.
        var xEnd = illumParam.TranslationX - (scanDir * scanRange / 2);

        // If backward scanning, swap the start and end.
        if (isBackward)
        {
            (xStart, xEnd) = (xEnd, xStart);
        }

        // Compute mirror Z offset.
        var commonOffsetZ = illumParam.Scanner1Offset + (illumParam.TranslationZ * xScalingFactor) + (illumDir * illumParam.RotationZ * zScalingFactor);

        // The Z mirror follows the X position scaled by the objective's tilt factor, so the light
        // sheet stays in focus across the scan.
        var illum1ScannerZVoltageStart = commonOffsetZ + (illuminationTilt * xScalingFactor * xStart);
        var illum1ScannerZVoltageEnd = commonOffsetZ + (illuminationTilt * xScalingFactor * xEnd);

        // Compute mirror X offset.
        var commonOffsetX = illumParam.Scanner2Offset;

        // The X mirror moves opposite to the scan position, with a coupling term to scanner 3. The
        // pivot angle RotationX is added here and subtracted on scanner 3 below.
        var illum1ScannerXVoltageStart = commonOffsetX - ((1 + settings.Scanner2To3Factor) * xScalingFactor * xStart) + (illumParam.RotationX * zScalingFactor);
        var illum1ScannerXVoltageEnd = commonOffsetX - ((1 + settings.Scanner2To3Factor) * xScalingFactor * xEnd) + (illumParam.RotationX * zScalingFactor);

        // Compute mirror Y offset.
        var commonOffsetY = illumParam.Scanner3Offset - (illumParam.RotationX * zScalingFactor);

        var illum2ScannerYVoltageStart = commonOffsetY + (xScalingFactor * settings.Scanner2To3Factor * xStart);
        var illum2ScannerYVoltageEnd = commonOffsetY + (xScalingFactor * settings.Scanner2To3Factor * xEnd);

        // Compute mirror Z2 offset.
        var i2ZOffset = illumParam.Scanner4Offset + (illumDir * illumParam.RotationZ * zScalingFactor);

        // The fourth scanner holds a constant value during the scan, so it is identical in both
        // lists.
        return
        (
            new[]
            {
                illum1ScannerZVoltageStart,
                illum1ScannerXVoltageStart,
                illum2ScannerYVoltageStart,
                i2ZOffset
            }.ToImmutableList(),
            new[]
            {
                illum1ScannerZVoltageEnd,
                illum1ScannerXVoltageEnd,
                illum2ScannerYVoltageEnd,
                i2ZOffset
            }.ToImmutableList()
        );
    }

    /// <summary>
    /// Gets the scanners voltages sequence for scan photomanipulation acquisition commands.
    /// </summary>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="photomanParam">Photomanipulation parameters.</param>
    /// <param name="regionSettings">The region user settings.</param>
    /// <param name="detectionMagnification">Detection objective magnification used.</param>
    /// <returns>A collection of durations and scanner voltages targets.</returns>
    private static IImmutableList<(int duration, bool DIOStatus, IImmutableList<double> scannersVoltage)> GetScannersVoltagesForScanPhotoman(
        AcquisitionControllerComponentSettings settings,
        PhotomanParameters photomanParam,
        RegionUserSettings regionSettings,
        double detectionMagnification)
    {
        // Compute photomanipulation scanner factor.
        var photomanFactor = GetPhotomanipulationUmToVFactor(settings, detectionMagnification);

        // Get exposure time in microseconds.
        var exposureTime = regionSettings.ExposureTime * 1000;

        // Initialize result builder.
        var resultBuilder = ImmutableArray<(int duration, bool DIOStatus, IImmutableList<double> scannersVoltage)>.Empty.ToBuilder();

        switch (regionSettings.Type)
        {
            case RegionType.Point:
                {
                    // Compute scanners voltage offset.
                    var scannersOffset = ImmutableList.Create(
                        photomanParam.Scanner1Offset,
                        photomanParam.Scanner2Offset,
                        photomanParam.Scanner3Offset,
                        photomanParam.Scanner4Offset);

                    // Compute photomanipulation sequence.
                    resultBuilder.Add((exposureTime, true, scannersOffset));

                    break;
                }

            case RegionType.Line:
                {
                    // Compute scanned width delta for X and Y.
                    var voltageDeltaXWidth =
                        (regionSettings.Width * photomanFactor * Math.Sin(regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYWidth =
                        (regionSettings.Width * photomanFactor * Math.Cos(regionSettings.Rotation * DegreeToRadian));

                    // Compute the start and end scanners voltage for X scanner.
                    var scannerXScanStart =
                        photomanParam.Scanner1Offset - (voltageDeltaXWidth / 2);

                    var scannerXScanEnd =
                        photomanParam.Scanner1Offset + (voltageDeltaXWidth / 2);

                    // Compute the start and end scanners voltage for Y scanner.
                    var scannerYScanStart =
                        photomanParam.Scanner2Offset - (voltageDeltaYWidth / 2);

                    var scannerYScanEnd =
                        photomanParam.Scanner2Offset + (voltageDeltaYWidth / 2);

                    // Compute immediate move.
                    resultBuilder.Add((0, false, ImmutableList.Create(
                        scannerXScanStart,
                        scannerYScanStart,
                        photomanParam.Scanner3Offset,
                        photomanParam.Scanner4Offset)));

                    // Compute slow exposure.
                    resultBuilder.Add((exposureTime, true, ImmutableList.Create(
                        scannerXScanEnd,
                        scannerYScanEnd,
                        photomanParam.Scanner3Offset,
                        photomanParam.Scanner4Offset)));

                    break;
                }

            case RegionType.Rectangle:
                {
                    // Get step count.
                    var stepCount = (int)Math.Round(regionSettings.Height / regionSettings.StepSize);

                    // Compute exposure time for Grid line.
                    var exposureTimePerStep = ToValidDuration(exposureTime / stepCount);

                    // Compute scanned width delta for X and Y.
                    var voltageDeltaXWidth =
                        (regionSettings.Width * photomanFactor * Math.Cos(regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYWidth =
                        (regionSettings.Width * photomanFactor * Math.Sin(regionSettings.Rotation * DegreeToRadian));

                    // Compute scanned height delta for X and Y.
                    var voltageDeltaXHeight =
                        (regionSettings.Height * photomanFactor * Math.Sin(-regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYHeight =
                        (regionSettings.Height * photomanFactor * Math.Cos(-regionSettings.Rotation * DegreeToRadian));

                    // Compute height delta for X and Y for each step.
                    var voltageDeltaXHeightSteps =
                        (regionSettings.StepSize * photomanFactor * Math.Sin(-regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYHeightSteps =
                        (regionSettings.StepSize * photomanFactor * Math.Cos(-regionSettings.Rotation * DegreeToRadian));

                    for (var i = 0; i < stepCount; i++)
                    {
                        // The first line has no repositioning time, because the preparation scan
                        // already moved to it. The other lines get 1 ms to jump to the next line
                        // start.
                        var lineOffsetDuration = i == 0 ? 0 : PhotomanInterStepDuration;

                        // Alternating line directions form a serpentine pattern, so each line
                        // starts near where the previous one ended.
                        var lineDirectionFactor = i % 2 == 0 ? 1 : -1;

                        // Lines are centred within each step, at (i + 0.5) steps from the lower
                        // edge. Example: height 10 and step 5 give lines at -2.5 and +2.5 around
                        // the centre.
                        var scannerXVoltageStart =
                            photomanParam.Scanner2Offset - (voltageDeltaXHeight / 2) + ((i + 0.5) * voltageDeltaXHeightSteps) - (lineDirectionFactor * (voltageDeltaXWidth / 2));

                        var scannerYVoltageStart =
                            photomanParam.Scanner1Offset - (voltageDeltaYHeight / 2) + ((i + 0.5) * voltageDeltaYHeightSteps) - (lineDirectionFactor * (voltageDeltaYWidth / 2));

                        var scannerXVoltageEnd =
                            scannerXVoltageStart + (lineDirectionFactor * voltageDeltaXWidth);

                        var scannerYVoltageEnd =
                            scannerYVoltageStart + (lineDirectionFactor * voltageDeltaYWidth);

                        // Compute an immediate move.
                        resultBuilder.Add((lineOffsetDuration, false, ImmutableList.Create(
                            scannerYVoltageStart,
                            scannerXVoltageStart,
                            photomanParam.Scanner3Offset,
                            photomanParam.Scanner4Offset)));

                        // Compute a slow exposure.
                        resultBuilder.Add((exposureTimePerStep, true, ImmutableList.Create(
                            scannerYVoltageEnd,
                            scannerXVoltageEnd,
                            photomanParam.Scanner3Offset,
                            photomanParam.Scanner4Offset)));
                    }

                    break;
                }

            case RegionType.Ellipse:
                {
                    // Get step count.
                    var stepCount = (int)Math.Round(regionSettings.Height / regionSettings.StepSize);

                    // Compute scanned width delta for X.
                    var voltageDeltaXWidths = new List<double>();

                    for (var i = 0; i < stepCount; i++)
                    {
                        var lineOffsetY = ((i + 0.5) * regionSettings.StepSize) - (regionSettings.Height / 2);

                        // Chord width of an ellipse at this line's offset from the centre.
                        // Example: at the centre the width is full, and at 0.8 of the half-height
                        // it is 0.6 × Width.
                        var lineWidth = Math.Sqrt(1 - Math.Pow(lineOffsetY / (regionSettings.Height / 2), 2)) * regionSettings.Width;

                        voltageDeltaXWidths.Add(lineWidth);
                    }

                    // Compute exposure time for current line.
                    var totalLinesWidth = voltageDeltaXWidths.Sum();

                    // Each line gets an exposure share proportional to its width, so the scanning
                    // speed is equal on every line. Each share is truncated and then rounded up to
                    // a whole tick.
                    var exposureTimes = voltageDeltaXWidths
                        .Select(w => ToValidDuration((int)(exposureTime * w / totalLinesWidth))).ToList();

                    var voltageDeltaXHeight =
                        (regionSettings.Height * photomanFactor * Math.Sin(-regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYHeight =
                        (regionSettings.Height * photomanFactor * Math.Cos(-regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaXHeightSteps =
                        (regionSettings.StepSize * photomanFactor * Math.Sin(-regionSettings.Rotation * DegreeToRadian));

                    var voltageDeltaYHeightSteps =
                        (regionSettings.StepSize * photomanFactor * Math.Cos(-regionSettings.Rotation * DegreeToRadian));

                    for (var i = 0; i < stepCount; i++)
                    {
                        var lineOffsetDuration = i == 0 ? 0 : PhotomanInterStepDuration;

                        // Converts the micrometre chord width to volts here, because the widths
                        // above were kept in micrometres for the exposure split.
                        var lineWidth = voltageDeltaXWidths[i] * photomanFactor;

                        var voltageDeltaXWidth =
                            (lineWidth * Math.Cos(regionSettings.Rotation * DegreeToRadian));

                        var voltageDeltaYWidth =
                            (lineWidth * Math.Sin(regionSettings.Rotation * DegreeToRadian));

                        var lineDirectionFactor = i % 2 == 0 ? 1 : -1;

                        var scannerXVoltageStart =
                            photomanParam.Scanner2Offset - (voltageDeltaXHeight / 2) + ((i + 0.5) * voltageDeltaXHeightSteps) - (lineDirectionFactor * (voltageDeltaXWidth / 2));

                        var scannerYVoltageStart =
                            photomanParam.Scanner1Offset - (voltageDeltaYHeight / 2) + ((i + 0.5) * voltageDeltaYHeightSteps) - (lineDirectionFactor * (voltageDeltaYWidth / 2));

                        var scannerXVoltageEnd =
                            scannerXVoltageStart + (lineDirectionFactor * voltageDeltaXWidth);

                        var scannerYVoltageEnd =
                            scannerYVoltageStart + (lineDirectionFactor * voltageDeltaYWidth);

                        // Compute immediate move.
                        resultBuilder.Add((lineOffsetDuration, false, ImmutableList.Create(
                            scannerYVoltageStart,
                            scannerXVoltageStart,
                            photomanParam.Scanner3Offset,
                            photomanParam.Scanner4Offset)));

                        // Compute slow exposure.
                        resultBuilder.Add((exposureTimes[i], true, ImmutableList.Create(
                            scannerYVoltageEnd,
                            scannerXVoltageEnd,
                            photomanParam.Scanner3Offset,
                            photomanParam.Scanner4Offset)));
                    }

                    break;
                }

            default:
                // Region types other than Point, Line, Rectangle and Ellipse are rejected.
                throw new ArgumentException($"Region type {regionSettings.Type} not supported for photomanipulation scan.");
        }

        return resultBuilder.ToImmutable();
    }

    /// <summary>
    /// Gets the pivoting angles for an illumination.
    /// </summary>
    /// <param name="pivoting">A value indicating whether the scan is pivoting or not.</param>
    /// <param name="exposureTime">The remaining exposure time for this acquisition command [µs].</param>
    /// <param name="illumParam">The illumination parameters to process.</param>
    /// <returns>A collection of illumination angles to use for this angle.</returns>
    /// <exception cref="ArgumentException">If the exposure time is too short or the angle value are unexpected.</exception>
    private static IImmutableList<double> GetPivotingAngles(bool pivoting, int exposureTime, IlluminationParameters illumParam)
    {
        // Check if pivoting is not selected.
        if (!pivoting)
        {
            // Return the default illumination angle.
            return ImmutableList.Create([illumParam.RotationX]);
        }

        // Check if the illumination angles are not set.
        if (!illumParam.MinRotationX.HasValue || !illumParam.MaxRotationX.HasValue)
        {
            throw new ArgumentException($"Pivoting is enabled but min and max rotation X are not specified.");
        }

        // Compute the minimal exposure time for scan imaging (the time between two pivoting angles...).
        var angleCount = exposureTime / MinScanImagingExposureTime;

        // Check if have too many angles.
        angleCount = Math.Min(angleCount, MaxPivotingAngleCount);

        // Check if we can't generate at least three angles.
        if (angleCount < MinPivotingAngleCount)
        {
            throw new ArgumentException($"Exposure time {exposureTime} is too short for pivoting, it must be at least {MinPivotingAngleCount * MinScanImagingExposureTime / 1000} ms.");
        }

        // Only generate odd number of angles.
        if (angleCount % 2 == 0)
        {
            angleCount--;
        }

        // Compute the angle step.
        var angleStep = (illumParam.MaxRotationX.Value - illumParam.MinRotationX.Value) / (angleCount - 1);

        // Generate the angles.
        var angleBuilder = ImmutableArray.CreateBuilder<double>(angleCount);

        for (var i = 0; i < angleCount; i++)
        {
            angleBuilder.Add(illumParam.MinRotationX.Value + (i * angleStep));
        }

        return angleBuilder.ToImmutable();
    }

    /// <summary>
    /// Generates the movement command for all scanners.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="currentScannersVoltage">Current scanners analog output voltages [V].</param>
    /// <param name="targetScannersVoltage">Target scanners analog output voltages [V].</param>
    /// <param name="duration">The duration [µs] of the scanner movement.</param>
    /// <remarks>Scanners are given a new command independent of the illumination duration to optimize acquisition speed.</remarks>
    private static void MoveScanners(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableList<double> currentScannersVoltage,
        IImmutableList<double> targetScannersVoltage,
        int duration)
    {
        // Generate scanners movement command.
        for (var i = 0; i < ScannerCount; i++)
        {
            // Scanner index i maps to the configured AO channel of scanner i + 1.
            var index = GetScannerAOChannel(i, settings);       // Channel index

            // The delta is per scanner. Both lists must hold at least ScannerCount entries, in the
            // order scanner 1 to 4.
            var voltage = targetScannersVoltage[i] - currentScannersVoltage[i];     // Voltage delta

            // If there is no voltage difference, only send a command on the target position.
            if (voltage == 0)
            {
                // A channel that does not move still gets an entry of the same duration. This
                // keeps every scanner channel's timeline the same length as the others.
                commands.AddAOCommand(
                    index,
                    duration,
                    targetScannersVoltage[i],
                    0);

                continue;
            }

            // Generate a pseudo step by voltage/duration slope during the last tick (to not overlap with the next command).

            // Start the ramp ASAP, thus on the first tick.
            commands.AddAOCommand(
                index,
                duration - TickDuration,
                currentScannersVoltage[i],
                voltage / duration);

            // Reach the voltage target ASAP, thus on the last tick and reset slope to 0V/s.
            commands.AddAOCommand(
                index,
                TickDuration,
                targetScannersVoltage[i],
                0);
        }
    }

    /// <summary>
    /// Gets the AO channel of a specific scanner.
    /// </summary>
    /// <param name="index">The index of the scanner.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <returns>The index of the specific scanner analog output.</returns>
    private static byte GetScannerAOChannel(int index, AcquisitionControllerComponentSettings settings) =>
        (byte)(index switch
        {
            0 => settings.Scanner1AO,
            1 => settings.Scanner2AO,
            2 => settings.Scanner3AO,
            3 => settings.Scanner4AO,
            _ => throw new ArgumentOutOfRangeException(nameof(index), $"Scanner index must be between 0 and {ScannerCount - 1}.")
        });

    /// <summary>
    /// Sets the illumination intensities.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="duration">The duration of the command.</param>
    /// <param name="turnOn">Value indicating whether the illumination should be turned on or off.</param>
    private static void SetIlluminationIntensities(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableDictionary<string, double> illuminationIntensities,
        int duration,
        bool turnOn)
    {
        foreach (var (illuminationCode, percentage) in illuminationIntensities)
        {
            if (illuminationCode == PhotomanExternalIlluminationName)
            {
                var index = (byte)settings.PhotomanExternalAO;

                double voltage;

                if (turnOn)
                {
                    // If every calibration point is above the requested percentage, both indices
                    // stay 0 and the first calibration voltage is used. If every point is below,
                    // both end on the last point. Either way the result is clamped to the table
                    // ends rather than extrapolated.
                    var lowerIndex = 0;
                    var upperIndex = 0;

                    // Walks the calibration table, assumed sorted by ascending percentage, to find
                    // the two points that bracket the requested percentage. A point at or below it
                    // moves both indices there; the first point at or above it sets the upper
                    // index and stops the walk. An exact match leaves both indices equal, so no
                    // interpolation happens.
                    for (var i = 0; i < settings.PhotomanExternalPercentage.Count; i++)
                    {
                        var currentPercent = settings.PhotomanExternalPercentage[i];

                        if (currentPercent <= percentage)
                        {
                            lowerIndex = i;
                            upperIndex = i;
                        }

                        if (currentPercent >= percentage)
                        {
                            upperIndex = i;
                            break;
                        }
                    }

                    // Equal indices also cover an empty bracket and avoid a division by a zero
                    // percentage span.
                    if (lowerIndex == upperIndex)
                    {
                        voltage = settings.PhotomanExternalVoltage[lowerIndex];
                    }
                    else
                    {
                        // A plain linear interpolation over the calibration segment. Example:
                        // points (20 %, 1 V) and (60 %, 3 V) with 40 % requested give 1 + (20 /
                        // 40) * 2 = 2 V.
                        var percentageDelta = settings.PhotomanExternalPercentage[upperIndex] - settings.PhotomanExternalPercentage[lowerIndex];
                        var voltageDelta = settings.PhotomanExternalVoltage[upperIndex] - settings.PhotomanExternalVoltage[lowerIndex];
                        voltage = settings.PhotomanExternalVoltage[lowerIndex] + (((percentage - settings.PhotomanExternalPercentage[lowerIndex]) / percentageDelta) * voltageDelta);
                    }
                }
                else
                {
                    voltage = 0;
                }

                // Set the laser analog output.
                commands.AddAOCommand(index, duration, voltage, 0);
            }
            else
            {
                // Illuminations without both an AO and a DO channel configured are skipped
                // silently.
                if (!settings.IlluminAOChannels.ContainsKey(illuminationCode) || !settings.IlluminDOChannels.ContainsKey(illuminationCode))
                {
                    continue;
                }

                // Get the command index.
                var index = (byte)settings.IlluminAOChannels[illuminationCode];

                // Compute the value to write in the analog output.
                var voltage = turnOn ? (percentage / 100) * settings.IlluminAOMaxVoltage : 0;

                // Set the laser analog output.
                commands.AddAOCommand(index, duration, voltage, 0);
            }
        }
    }

    /// <summary>
    /// Sets the illumination triggers.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="duration">The duration of the command.</param>
    /// <param name="turnOn">Value indicating whether the illumination should be turned on or off.</param>
    private static void SetIlluminationTriggers(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableDictionary<string, double> illuminationIntensities,
        int duration,
        bool turnOn)
    {
        foreach (var (illuminationCode, percentage) in illuminationIntensities)
        {
            // Get the illumination DO index.
            byte index;

            if (illuminationCode == PhotomanExternalIlluminationName)
            {
                index = (byte)settings.PhotomanExternalDO;
            }
            else
            {
                // Uses the same skip rule as the intensity setter, so triggers and intensities
                // cover the same set of illuminations.
                if (!settings.IlluminAOChannels.ContainsKey(illuminationCode) || !settings.IlluminDOChannels.ContainsKey(illuminationCode))
                {
                    continue;
                }

                index = (byte)settings.IlluminDOChannels[illuminationCode];
            }

            // Get the value indicating if the illumination is on (true) or off (false).
            var illumState = turnOn && percentage != 0;

            // Set the laser DO state.
            commands.AddDOCommand(index, duration, illumState);
        }
    }

    /// <summary>
    /// Sets the illumination triggers for a pulsed behavior.
    /// </summary>
    /// <param name="commands">The Acquisition Commands to update.</param>
    /// <param name="settings">The settings for the acquisition controller.</param>
    /// <param name="illuminationIntensities">Illumination intensities (in percentage).</param>
    /// <param name="duration">The duration of the command.</param>
    /// <param name="scanRange">Scan range X (in um).</param>
    /// <param name="turnOn">Value indicating whether the illumination should be turned on or off.</param>
    private static void SetPulsedIlluminationTriggers(
        ref AcquisitionCommands commands,
        AcquisitionControllerComponentSettings settings,
        IImmutableDictionary<string, double> illuminationIntensities,
        int duration,
        double scanRange,
        bool turnOn)
    {
        // Check if we need to turn the illumination on or off.
        if (!turnOn)
        {
            // Turn the illumination triggers to false.
            SetIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                duration,
                false);
            return;
        }

        // Check if we don't have enough scan range to generate pulses.
        if (scanRange <= 1)
        {
            // Turn the illumination triggers to true.
            SetIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                duration,
                true);
            return;
        }

        // Compute the width of a single pulse (in microseconds).
        var pulseWidth = (int)(duration * (PulseWidth / scanRange));
        // The pulse width is rounded up to whole ticks, so even a tiny ratio still yields a pulse
        // of at least one tick when the truncated value is positive. Example: a 10,000 µs exposure
        // over a 2 µm range gives 10,000 * 0.1 = 1,000 µs, which is already a multiple of 5.
        pulseWidth = (int)(Math.Ceiling(pulseWidth / (double)TickDuration) * TickDuration);

        // Compute the widht of spaces between each pulses.
        var spaceWidth = (duration - (pulseWidth * Pulses)) / (Pulses - 1);
        // Integer division drops any partial tick, so each space is a multiple of TickDuration.
        // The rounding loss is collected in the leftover instead of stretching the timeline.
        // Example: with duration 10,000 and pulse 1,000, the spaces come to (10,000 - 5,000) / 4 =
        // 1,250 µs each and the leftover is 0.
        spaceWidth = spaceWidth / TickDuration * TickDuration;

        // Compute the reminder to add to the last space.
        var leftover = duration - (pulseWidth * Pulses) - (spaceWidth * (Pulses - 1));

        for (var i = 0; i < Pulses; i++)
        {
            // Turn on the illumination for a single pulse.
            SetIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                pulseWidth,
                true);

            if (i < Pulses - 1)
            {
                // Turn off the illumination for a single space.
                SetIlluminationTriggers(
                    ref commands,
                    settings,
                    illuminationIntensities,
                    spaceWidth,
                    false);
            }
        }

        // Pulses plus spaces plus leftover add up to exactly the duration. This keeps the trigger
        // timeline aligned with the scanner and camera entries that span the same exposure.
        if (leftover > 0)
        {
            // Turn off the illumination for the leftover.
            SetIlluminationTriggers(
                ref commands,
                settings,
                illuminationIntensities,
                leftover,
                false);
        }
    }

    /// <summary>
    /// Rounds the time to be a valid input for the AcqCamera.
    /// </summary>
    /// <param name="duration">Duration in microseconds.</param>
    /// <returns>A duration that can be used as an input for the AcqCamera.</returns>
    private static int ToValidDuration(int duration)
    {
        // Rounds up to the next multiple of TickDuration. Example: 10,002 becomes 10,005, and 0
        // stays 0.
        return (int)(Math.Ceiling(duration / (double)TickDuration) * TickDuration);
    }
}
