/*
 * Builds timed output programs for a driver acquisition command. There are programs for camera
 * readout, for one- or two-sided illuminated acquisition, and for a photomanipulation start, run
 * and stop sequence. Each public Calculate method asks the driver for a command of fixed length,
 * fills per-channel lists of analog (voltage, slope) and digital (level) segments whose durations
 * add up to that length, and returns the command. CalculateScannerVoltages turns the translation,
 * rotation, offset and scan-range properties into per-scanner start and end voltages, which the
 * readout and acquisition builders use. The four scanner positions are static, so every instance
 * shares them; each command ramps or holds from them and stores where it leaves the scanners.
 */
namespace AcquisitionController.Services.Devices.Models;

using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using global::Photomanipulation.Models;
using SoftwareCommon.Devices.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

/// <summary>
/// Instances must be created with the three required optical values; all other properties are plain
/// settable values read again on every Calculate call, so changing them between calls changes the
/// next command.
/// </summary>
public class AcquisitionParametersILM2
{
    /// <summary>
    /// Number of pulses per light source during an exposure time
    /// </summary>
    private const int Pulses = 5;

    /// <summary>
    /// Duration of a pulse in milliseconds
    /// </summary>
    private const double PulseWidth = 0.2;

    /// <summary>
    /// Time period during light sources are switched on and off and no laser pulses are generated
    /// to exclude power values below laser threshold level [µs]
    /// </summary>
    private const int LaserDelayOn = 250;

    /// <summary>
    /// Time period during light sources are switched off and no laser pulses are generated
    /// to exclude power values below laser threshold level [µs]
    /// </summary>
    private const int LaserDelayOff = 250;

    /// <summary>
    /// The reference magnification (10x) which has an offset of 0 V for a scan range of 100 µm 
    /// </summary>
    private const int ReferenceMagnification = 10;

    /// <summary>
    /// The refractive index (1.333) which correspond to a offset of 0 V for a scan range of 100 µm 
    /// </summary>
    private const double ReferenceRefractiveIndex = 1.333;

    /// <summary>
    /// The reference magnification (25x) which has an offset of 0 V for scanner 1, 2, 3 used for Photomanipulation
    /// </summary>
    public const int PhotomanReferenceMagnification = 25;

    //the position voltages are static because after every operations is necessary to return to a mid-sha
    private static double Scanner1PositionV = 0;
    /// <summary>
    /// Like Scanner1PositionV above, these are the last voltages the scanners were left at; every
    /// public Calculate method overwrites all four, so the next command built by any instance
    /// starts from them.
    /// </summary>
    private static double Scanner2PositionV = 0;
    private static double Scanner3PositionV = 0;
    private static double Scanner4PositionV = 0;

    /// <summary>
    /// Base voltages per scanner and illumination side (offset plus rotation and Z terms), filled
    /// by CalculateScannerVoltages before any start or end voltage is derived from them.
    /// </summary>
    private double Scanner1Illum1V = 0;
    private double Scanner1Illum2V = 0;

    private double Scanner2Illum1V = 0;
    private double Scanner2Illum2V = 0;

    /// <summary>
    /// Sweep endpoints along X for each illumination side; CalculateScannerVoltages sets Illum1 and
    /// Illum2 to sweep in opposite directions across the scan range.
    /// </summary>
    private double Scanner1Illum1StartV = 0;
    private double Scanner1Illum1EndV = 0;
    private double Scanner1Illum2StartV = 0;
    private double Scanner1Illum2EndV = 0;

    private double Scanner2Illum1StartV = 0;
    private double Scanner2Illum1EndV = 0;
    private double Scanner2Illum2StartV = 0;
    private double Scanner2Illum2EndV = 0;

    private double Scanner3Illum1V = 0;
    private double Scanner3Illum2V = 0;

    private double Scanner3Illum1StartV = 0;
    private double Scanner3Illum1EndV = 0;
    private double Scanner3Illum2StartV = 0;
    private double Scanner3Illum2EndV = 0;

    /// <summary>
    /// Scanner 4 gets one fixed voltage per side and no sweep endpoints; the acquisition builder
    /// passes the same value as start and end, so its ramp has zero slope.
    /// </summary>
    private double Scanner4Illum1V = 0;
    private double Scanner4Illum2V = 0;

    

    /// <summary>
    /// Multiplied by 1000 and then combined with the microsecond laser delays, so this is in
    /// milliseconds; the default 100 gives 100000 µs.
    /// </summary>
    public int ExposureTime { get; set; } = 100;

    public int ReadoutTime { get; set; } = 11;

    /// <summary>
    /// The scan range in µm
    /// </summary>
    public double ScanRange { get; set; }

    public bool Camera1Enabled { get; set; } = true;

    public bool Camera2Enabled { get; set; } = true;

    /// <summary>
    /// The two enable flags select the acquisition shape: one flag set gives a single full
    /// exposure, both set give two half exposures separated by a gap, and neither set only holds
    /// the scanners.
    /// </summary>
    public bool Illumin1Enable { get; set; } = true;

    public bool Illumin2Enable { get; set; } = true;

    /// <summary>
    /// Keys are looked up in the settings illumination DO and AO channel maps, and keys missing
    /// from either map are skipped; values are percentages of IlluminAOMaxVoltage, and a value of 0
    /// also keeps the matching DO gate low.
    /// </summary>
    public Dictionary<string, double> IlluminIntensities { get; set; } = new Dictionary<string, double>();

    public double Illumin1TranslationX { get; set; }
    public double Illumin1RotationX { get; set; }

    public double Illumin1TranslationZ { get; set; }
    public double Illumin1RotationZ { get; set; }

    public double Illumin1Scanner1Offset { get; set; }
    public double Illumin1Scanner2Offset { get; set; }
    public double Illumin1Scanner3Offset { get; set; }
    public double Illumin1Scanner4Offset { get; set; }

    public double Illumin2TranslationX { get; set; }
    public double Illumin2RotationX { get; set; }

    public double Illumin2TranslationZ { get; set; }
    public double Illumin2RotationZ { get; set; }

    public double Illumin2Scanner1Offset { get; set; }
    public double Illumin2Scanner2Offset { get; set; }
    public double Illumin2Scanner3Offset { get; set; }
    public double Illumin2Scanner4Offset { get; set; }

    /// <summary>
    /// Only a request: CalculateAcquisitionCommand pulses the lasers only when the scan-range
    /// checks on pulse width also pass.
    /// </summary>
    public bool PulsedIlluminationEnabled { get; set; }

    /// <summary>
    /// Used as the illumination magnification in both scanner scale factors of
    /// CalculateScannerVoltages.
    /// </summary>
    public required double IlluminationMagnification { get; init; }

    public required double DetectionMagnification { get; init; }

    public required double RefractiveIndex { get; init; }

    public bool PhotomanInternal { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it must be assigned before CalculatePhotomanipulateCommand runs with
    /// PhotomanInternal set, because that method enumerates it.
    /// </summary>
    public Dictionary<string, double> PhotomanIntensities { get; set; }

    /// <summary>
    /// Percentage looked up in the settings external calibration table and linearly interpolated to
    /// an AO voltage.
    /// </summary>
    public double PhotomanIntensityExternal { get; set; } = 0;

    /// <summary>
    /// Milliseconds; the default 20 becomes a 20000 µs scan segment in
    /// CalculatePhotomanipulateCommand.
    /// </summary>
    public int PhotomanExposureTime { get; set; } = 20;

    public RegionType PhotomanRegionType { get; set; }

    /// <summary>
    /// For an ROI region this is projected onto scanners 1 and 2 through PhotomanRotation in both
    /// photomanipulation builders.
    /// </summary>
    public double PhotomanWidth { get; set; }

    public double PhotomanHeight { get; set; }

    public double PhotomanRotation { get; set; }

    public double PhotomanScanner1Offset { get; set; }

    public double PhotomanScanner2Offset { get; set; }

    public double PhotomanScanner3Offset { get; set; }

    public double PhotomanScanner4Offset { get; set; }


   
    /// <summary>
    /// Builds the command for the camera readout phase: illumination is off, cameras are triggered
    /// after the first readout period, and scanners ramp to the voltage where the next acquisition
    /// sweep begins.
    /// </summary>
    public AcquisitionCommand CalculateReadoutCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings, AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        // Recomputed here so the target start voltages reflect the current properties and
        // objective settings.
        CalculateScannerVoltages(settings, objectiveSettings);

        // The settings value is scaled by 1000 into the microsecond units used elsewhere; two
        // readout periods make up the phase, for example 11 gives 11000 and a total of 22000.
        var readoutTime = settings.CameraReadoutTime * 1000;
        var totalTime = 2 * readoutTime;

        // The extra 5 is a closing segment; every channel list below adds up to exactly totalTime
        // + 5.
        var cmdScanner1Ao = driver.GetNewAcquisitionCommand(totalTime + 5); 
        var scanner1AoCommands = new List<AcquisitionAOCommand>();
        // The scanner ramp spans the whole phase (totalTime), and the returned end voltage becomes
        // the shared position for the next command.
        Scanner1PositionV = ProgramReadoutScanner(scanner1AoCommands, totalTime, Scanner1PositionV, Scanner1Illum1StartV, Scanner1Illum2StartV);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner1AO, scanner1AoCommands);

        var scanner2AoCommands = new List<AcquisitionAOCommand>();
        Scanner2PositionV = ProgramReadoutScanner(scanner2AoCommands, totalTime, Scanner2PositionV, Scanner2Illum1StartV, Scanner2Illum2StartV);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner2AO, scanner2AoCommands);

        var scanner3AoCommands = new List<AcquisitionAOCommand>();
        Scanner3PositionV = ProgramReadoutScanner(scanner3AoCommands, totalTime, Scanner3PositionV, Scanner3Illum1StartV, Scanner3Illum2StartV);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner3AO, scanner3AoCommands);

        var scanner4AoCommands = new List<AcquisitionAOCommand>();
        // Scanner 4 has no separate start voltage, so its fixed per-side voltages are the ramp
        // targets.
        Scanner4PositionV = ProgramReadoutScanner(scanner4AoCommands, totalTime, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum2V);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner4AO, scanner4AoCommands);

        // Every illumination channel present in both channel maps is held off (DO 0, AO 0 V) for
        // the whole readout command.
        foreach (var intensity in IlluminIntensities)
        {
            if (settings.IlluminDOChannels.ContainsKey(intensity.Key) && settings.IlluminAOChannels.ContainsKey(intensity.Key))
            {
                var doChannel = settings.IlluminDOChannels[intensity.Key];
                var aoChannel = settings.IlluminAOChannels[intensity.Key];

                var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();
                cmdIlluminDoCommands.Add(new AcquisitionDOCommand(totalTime + 5, 0));
                cmdScanner1Ao.ProgramDOChannel(doChannel, cmdIlluminDoCommands);

                var cmdIlluminAoCommands = new List<AcquisitionAOCommand>();
                cmdIlluminAoCommands.Add(new AcquisitionAOCommand(totalTime + 5, 0, 0));
                cmdScanner1Ao.ProgramAOChannel(aoChannel, cmdIlluminAoCommands);
            }
        }

        // The camera line stays low for the first readout period and is driven to its enable state
        // for the second plus the closing 5; with 11000 that is 11000 + 11005 = 22005 = totalTime
        // + 5.
        var cmdCamera1Do = new List<AcquisitionDOCommand>();
        cmdCamera1Do.Add(new AcquisitionDOCommand(readoutTime, 0));
        if (Camera1Enabled)
        {
            cmdCamera1Do.Add(new AcquisitionDOCommand(readoutTime + 5, 1));
        }
        else
        {
            cmdCamera1Do.Add(new AcquisitionDOCommand(readoutTime + 5, 0));
        }
        cmdScanner1Ao.ProgramDOChannel(settings.Camera1DOChannel, cmdCamera1Do);

        var cmdCamera2Do = new List<AcquisitionDOCommand>();
        cmdCamera2Do.Add(new AcquisitionDOCommand(readoutTime, 0));
        if (Camera2Enabled)
        {
            cmdCamera2Do.Add(new AcquisitionDOCommand(readoutTime + 5, 1));
        }
        else
        {
            cmdCamera2Do.Add(new AcquisitionDOCommand(readoutTime + 5, 0));
        }
        cmdScanner1Ao.ProgramDOChannel(settings.Camera2DOChannel, cmdCamera2Do);


        // The frame line is high for the whole phase and drops only during the final 5.
        var cmdFramesDo = new List<AcquisitionDOCommand>();
        cmdFramesDo.Add(new AcquisitionDOCommand(totalTime, 1));
        cmdFramesDo.Add(new AcquisitionDOCommand(5, 0));
        cmdScanner1Ao.ProgramDOChannel(settings.FrameDOChannel, cmdFramesDo);

        return cmdScanner1Ao;
    }

    /// <summary>
    /// Builds the exposure command: scanners sweep across the scan range while the enabled
    /// illumination sides fire, either gated continuously or as a fixed number of pulses, and
    /// cameras and frame line stay high for the whole exposure.
    /// </summary>
    public AcquisitionCommand CalculateAcquisitionCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings, AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        this.CalculateScannerVoltages(settings, objectiveSettings);
        // Exposure in microseconds, for example 100 ms becomes 100000.
        var exposureTime = this.ExposureTime * 1000;

        // Counts enabled illumination sides: 0, 1 or 2.
        int exposures = 0;
        if ((Illumin1Enable && !Illumin2Enable) || (!Illumin1Enable && Illumin2Enable))
        {
            exposures = 1;
        }

        if (Illumin1Enable && Illumin2Enable)
        {
            exposures = 2;
        }

        // Pulsing is allowed only when exposures * ScanRange * Pulses / PulseWidth fits in the
        // exposure; for one side, ScanRange 100 and exposure 100000 this is 2500 / 100000 = 0.025,
        // which passes.
        var pulseWidthAllowed = exposures * this.ScanRange * Pulses / PulseWidth / exposureTime <= 1;

        // Fraction of each pulse period that is on: 0.2 / (ScanRange / 5), so ScanRange 100 gives
        // 0.01; it is below 1 only when ScanRange exceeds 1 µm, and ScanRange 0 yields positive
        // infinity, so pulsing is off.
        var pulseWidth = PulseWidth / (this.ScanRange / Pulses);
        var pulsedExposure = PulsedIlluminationEnabled && pulseWidthAllowed && pulseWidth < 1;

        // Continuous exposure adds the 250 µs laser on-delay per exposure; pulsed exposure adds
        // none.
        int delay = pulsedExposure ? 0 : LaserDelayOn;

        // Gap in microseconds between the two half exposures, during which scanners move from the
        // end of side 1 to the start of side 2.
        int interIlluminationTime = 5000;

        // With both sides, exposure 100000 and delay 250 the phase is 100000 + 5000 + 500 =
        // 105500; with one side it is 100250.
        int totalTime;
        if (Illumin1Enable && Illumin2Enable)
        {
            totalTime = exposureTime + interIlluminationTime + 2 * delay;
        }
        else
        {
            totalTime = exposureTime + delay;
        }

        // Same value as totalTime + 5; every channel list programmed below sums to this length.
        var cmdScanner1Ao = driver.GetNewAcquisitionCommand((Illumin1Enable && Illumin2Enable) ? (exposureTime + interIlluminationTime + 5 + 2 * delay) : (exposureTime + 5 + delay));
        var scanner1AoCommands = new List<AcquisitionAOCommand>();
        // The sweep starts directly at the start voltage without a ramp from the stored position;
        // the readout command ends its ramp on that same start voltage for the first enabled side.
        Scanner1PositionV = ProgramAcquisitionScanner(scanner1AoCommands, exposureTime, interIlluminationTime, Scanner1PositionV, Scanner1Illum1StartV, Scanner1Illum1EndV, Scanner1Illum2StartV, Scanner1Illum2EndV, delay);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner1AO, scanner1AoCommands);

        var scanner2AoCommands = new List<AcquisitionAOCommand>();
        Scanner2PositionV = ProgramAcquisitionScanner(scanner2AoCommands, exposureTime, interIlluminationTime, Scanner2PositionV, Scanner2Illum1StartV, Scanner2Illum1EndV, Scanner2Illum2StartV, Scanner2Illum2EndV, delay);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner2AO, scanner2AoCommands);

        var scanner3AoCommands = new List<AcquisitionAOCommand>();
        Scanner3PositionV = ProgramAcquisitionScanner(scanner3AoCommands, exposureTime, interIlluminationTime, Scanner3PositionV, Scanner3Illum1StartV, Scanner3Illum1EndV, Scanner3Illum2StartV, Scanner3Illum2EndV, delay);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner3AO, scanner3AoCommands);


        var scanner4AoCommands = new List<AcquisitionAOCommand>();
        // Start and end are the same voltage for each side, so scanner 4 stays flat during each
        // exposure and only moves across the gap.
        Scanner4PositionV = ProgramAcquisitionScanner(scanner4AoCommands, exposureTime, interIlluminationTime, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum1V, Scanner4Illum2V, Scanner4Illum2V, delay);
        cmdScanner1Ao.ProgramAOChannel(settings.Scanner4AO, scanner4AoCommands);

        foreach (var intensity in IlluminIntensities)
        {
            if (settings.IlluminDOChannels.ContainsKey(intensity.Key) && settings.IlluminAOChannels.ContainsKey(intensity.Key))
            {
                var doChannel = settings.IlluminDOChannels[intensity.Key];
                var aoChannel = settings.IlluminAOChannels[intensity.Key];

                // Exactly one side enabled: a single exposure window.
                if ((Illumin1Enable && !Illumin2Enable) || (!Illumin1Enable && Illumin2Enable))
                {
                    var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();

                    byte val = (byte)((intensity.Value == 0) ? 0 : 1);
                    // Continuous: 250 low, then exposureTime - 250 + delay high, which with delay
                    // 250 is exactly exposureTime, so the DO total is exposureTime + 250 + 5.
                    if (!pulsedExposure)
                    {
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(LaserDelayOn, 0));
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(exposureTime - LaserDelayOn + delay, val));
                    }
                    else
                    {
                        // Chooses the on time so Pulses pulses and Pulses - 1 gaps fill the
                        // exposure at duty fraction pulseWidth, rounded down to 5 µs; for 100000
                        // and 0.01 this gives 100000 * 0.01 / 4.01 = 249.4, which becomes 245.
                        var pulseOn = 5 * (int)(exposureTime * pulseWidth / (Pulses - 1 + pulseWidth) / 5); //rounding to the next lowest number (divisible by 5, in µs) to match laser global
                        // Off time gives the on fraction pulseWidth, also floored to 5 µs: 245 *
                        // 0.99 / 0.01 = 24255.
                        var pulseOff = 5 * (int)(pulseOn * (1 - pulseWidth) / pulseWidth / 5); // same as before for pulse on
                        // Rounding loses time: 100000 - (5 * 245 + 4 * 24255) = 1755 µs remaining.
                        var leftChange = exposureTime - (Pulses * pulseOn + (Pulses - 1) * pulseOff);
                        // Spreads whole 5 µs steps of the remainder over the pulses with integer
                        // division: 1755 / 5 / 5 = 70, so pulseOn becomes 245 + 350 = 595.
                        pulseOn += 5 * (leftChange / 5 / Pulses); //split the difference because of rounding, how many int units can one pulse contain
                        // Recomputed remainder after widening, here 100000 - (2975 + 97020) = 5,
                        // which is emitted as a trailing low segment.
                        leftChange = exposureTime - (Pulses * pulseOn + (Pulses - 1) * pulseOff); // left to change because of rounding

                        // Emits Pulses - 1 on/off pairs and then a final on segment, so the window
                        // ends with light on rather than an off gap.
                        for (int i = 0; i < Pulses - 1; i++)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val));
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOff, 0));
                        }
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val));
                        if (leftChange > 0)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(leftChange, 0));
                        }
                    }
                    // Closing 5 low, matching the command's extra 5.
                    cmdIlluminDoCommands.Add(new AcquisitionDOCommand(5, 0));

                    cmdScanner1Ao.ProgramDOChannel(doChannel, cmdIlluminDoCommands);
                }
                else if (Illumin1Enable && Illumin2Enable)
                {
                    var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();

                    byte val = (byte)((intensity.Value == 0) ? 0 : 1);
                    if (!pulsedExposure)
                    {
                        // Each half is 250 low followed by exposureTime / 2 high, since delay is
                        // 250; the total 250 + 50000 + 5000 + 250 + 50000 + 5 equals 105505 for a
                        // 100000 exposure.
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(LaserDelayOn, 0));
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand((exposureTime / 2) - LaserDelayOn + delay, val));
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 0));
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(LaserDelayOn, 0));
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand((exposureTime / 2) - LaserDelayOn + delay, val));
                    }
                    else
                    {
                        // Same pulse calculation as the single-side case, but fitted into
                        // exposureTime / 2; the second half reuses these values.
                        var pulseOn = 5 * (int)(exposureTime / 2 * pulseWidth / (Pulses - 1 + pulseWidth) / 5);
                        var pulseOff = 5 * (int)(pulseOn * (1 - pulseWidth) / pulseWidth / 5);
                        var leftChange = exposureTime / 2 - (Pulses * pulseOn + (Pulses - 1) * pulseOff);
                        pulseOn += 5 * (leftChange / 5 / Pulses);
                        leftChange = exposureTime / 2 - (Pulses * pulseOn + (Pulses - 1) * pulseOff);

                        for (int i = 0; i < Pulses - 1; i++)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val));
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOff, 0));
                        }
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val));
                        if (leftChange > 0)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(leftChange, 0));
                        }
                        // The gap is low, so no light is emitted while scanners move between
                        // sides.
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 0));
                        for (int i = 0; i < Pulses - 1; i++)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val));
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOff, 0));
                        }
                        cmdIlluminDoCommands.Add(new AcquisitionDOCommand(pulseOn, val)); //last cycle with laser on to match frame
                        if (leftChange > 0)
                        {
                            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(leftChange, 0));
                        }
                    }
                    cmdIlluminDoCommands.Add(new AcquisitionDOCommand(5, 0));

                    cmdScanner1Ao.ProgramDOChannel(doChannel, cmdIlluminDoCommands);
                }
                else
                {
                    // No side enabled: the DO stays low for the full command length.
                    var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();
                    cmdIlluminDoCommands.Add(new AcquisitionDOCommand((exposureTime + 5 + delay), 0));
                    cmdScanner1Ao.ProgramDOChannel(doChannel, cmdIlluminDoCommands);
                }



                // Both this test and the one below depend only on the enable flags; the AO
                // intensity is set whenever any side is enabled, even in the gap.
                if (Illumin1Enable || Illumin2Enable)
                {
                    var cmdIlluminAoCommands = new List<AcquisitionAOCommand>();
                    // Intensity percent scaled to the AO range, for example 50 with a 5 V maximum
                    // gives 2.5 V.
                    double aoVoltage = (intensity.Value / 100.0) * settings.IlluminAOMaxVoltage;

                    cmdIlluminAoCommands.Add(new AcquisitionAOCommand(exposureTime + delay, aoVoltage, 0));
                    if (Illumin1Enable && Illumin2Enable)
                    {
                        // The voltage is held through the gap; the DO gate above keeps the light
                        // off there.
                        cmdIlluminAoCommands.Add(new AcquisitionAOCommand(interIlluminationTime + delay, aoVoltage, 0));
                    }
                    cmdIlluminAoCommands.Add(new AcquisitionAOCommand(5, 0, 0));

                    cmdScanner1Ao.ProgramAOChannel(aoChannel, cmdIlluminAoCommands);
                }
                else
                {
                    // With nothing enabled the AO is held at 0 V for exposureTime + 5 + delay,
                    // which is the command length in this case.
                    var cmdIlluminAoCommands = new List<AcquisitionAOCommand>();
                    cmdIlluminAoCommands.Add(new AcquisitionAOCommand(exposureTime + 5 + delay, 0, 0));
                    cmdScanner1Ao.ProgramAOChannel(aoChannel, cmdIlluminAoCommands);
                }
            }
        }

        // Camera lines hold their enable state for the whole phase and drop for the final 5.
        var cmdCamera1Do = new List<AcquisitionDOCommand>();
        if (Camera1Enabled)
        {
            cmdCamera1Do.Add(new AcquisitionDOCommand(totalTime, 1));
        }
        else
        {
            cmdCamera1Do.Add(new AcquisitionDOCommand(totalTime, 0));
        }
        cmdCamera1Do.Add(new AcquisitionDOCommand(5, 0));
        cmdScanner1Ao.ProgramDOChannel(settings.Camera1DOChannel, cmdCamera1Do);

        var cmdCamera2Do = new List<AcquisitionDOCommand>();
        if (Camera2Enabled)
        {
            cmdCamera2Do.Add(new AcquisitionDOCommand(totalTime, 1));
        }
        else
        {
            cmdCamera2Do.Add(new AcquisitionDOCommand(totalTime, 0));
        }
        cmdCamera2Do.Add(new AcquisitionDOCommand(5, 0));
        
        cmdScanner1Ao.ProgramDOChannel(settings.Camera2DOChannel, cmdCamera2Do);

        var cmdFramesDo = new List<AcquisitionDOCommand>();
        // Frame is high for exposure plus delay, extended through the gap plus delay when both
        // sides run, so it covers totalTime and drops for the final 5.
        cmdFramesDo.Add(new AcquisitionDOCommand(exposureTime + delay, 1));
        if (Illumin1Enable && Illumin2Enable)
        {
            cmdFramesDo.Add(new AcquisitionDOCommand(interIlluminationTime + delay, 1));
        }
        cmdFramesDo.Add(new AcquisitionDOCommand(5, 0));
        cmdScanner1Ao.ProgramDOChannel(settings.FrameDOChannel, cmdFramesDo);

        return cmdScanner1Ao;
    }

    /// <summary>
    /// Calculates the amplitude in voltage for the laser merging based on the Scan Range
    /// The values depend on the magnification (here the scaling factors are used to calculate the corresponding amplitude) and the refractive index!
    /// </summary>
    /// <param name="settings">The acquisition controller settings used in this calculation</param>
    private void CalculateScannerVoltages(AcquisitionControllerComponentSettings settings, AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        // Scales with illumination magnification relative to 10x, so 20x doubles Scanner1Factor.
        var scanner1Scale = settings.Scanner1Factor * (IlluminationMagnification / ReferenceMagnification);
        // Inversely scaled by magnification and proportional to refractive index relative to
        // 1.333; at 10x and 1.333 it equals Scanner3Factor.
        var scanner3Scale = settings.Scanner3Factor * ((ReferenceMagnification * RefractiveIndex) / (IlluminationMagnification * ReferenceRefractiveIndex));

        Scanner1Illum1V = this.Illumin1Scanner1Offset;
        Scanner1Illum2V = this.Illumin2Scanner1Offset;
        // Side 2 uses the negated rotation Z term, so equal rotation settings tilt the two sides
        // in mirrored directions.
        Scanner1Illum1V += this.Illumin1TranslationZ * scanner1Scale + this.Illumin1RotationZ * scanner3Scale;
        Scanner1Illum2V += this.Illumin2TranslationZ * scanner1Scale + -1.0 * this.Illumin2RotationZ * scanner3Scale;

        // Side 1 sweeps from +ScanRange/2 to -ScanRange/2 and side 2 the reverse, so with
        // ScanRange 100, TranslationX 0, tilt 1 and scale 1, side 1 runs base+50 to base-50 and
        // side 2 runs base-50 to base+50.
        Scanner1Illum1StartV = Scanner1Illum1V + objectiveSettings.Illumin1TiltFactor * scanner1Scale * (this.Illumin1TranslationX + this.ScanRange / 2);
        Scanner1Illum1EndV = Scanner1Illum1V + objectiveSettings.Illumin1TiltFactor * scanner1Scale * (this.Illumin1TranslationX - this.ScanRange / 2);
        Scanner1Illum2StartV = Scanner1Illum2V + objectiveSettings.Illumin2TiltFactor * scanner1Scale * (this.Illumin2TranslationX - this.ScanRange / 2);
        Scanner1Illum2EndV = Scanner1Illum2V + objectiveSettings.Illumin2TiltFactor * scanner1Scale * (this.Illumin2TranslationX + this.ScanRange / 2);

        Scanner2Illum1V = this.Illumin1Scanner2Offset;
        Scanner2Illum2V = this.Illumin2Scanner2Offset;

        // Scanner 2 moves opposite to the X position with gain (1 + Scanner2To3Factor) and adds
        // the rotation X term, which scanner 3 subtracts below.
        Scanner2Illum1StartV = Scanner2Illum1V - 1.0 * (1 + settings.Scanner2To3Factor) * scanner1Scale * (this.Illumin1TranslationX + this.ScanRange / 2) + this.Illumin1RotationX * scanner3Scale;
        Scanner2Illum1EndV = Scanner2Illum1V - 1.0 * (1 + settings.Scanner2To3Factor) * scanner1Scale * (this.Illumin1TranslationX - this.ScanRange / 2) + this.Illumin1RotationX * scanner3Scale;

        Scanner2Illum2StartV = Scanner2Illum2V - 1.0 * (1 + settings.Scanner2To3Factor) * scanner1Scale * (this.Illumin2TranslationX - this.ScanRange / 2) + this.Illumin2RotationX * scanner3Scale;
        Scanner2Illum2EndV = Scanner2Illum2V - 1.0 * (1 + settings.Scanner2To3Factor) * scanner1Scale * (this.Illumin2TranslationX + this.ScanRange / 2) + this.Illumin2RotationX * scanner3Scale;

        Scanner3Illum1V = this.Illumin1Scanner3Offset;
        Scanner3Illum2V = this.Illumin2Scanner3Offset;
        Scanner3Illum1V += -1.0 * this.Illumin1RotationX * scanner3Scale;
        Scanner3Illum2V += -1.0 * this.Illumin2RotationX * scanner3Scale;

        // Scanner 3 follows the X position with gain Scanner2To3Factor, using the same sweep
        // direction per side as scanner 1.
        Scanner3Illum1StartV = Scanner3Illum1V + scanner1Scale * settings.Scanner2To3Factor * (this.Illumin1TranslationX + this.ScanRange / 2);
        Scanner3Illum1EndV = Scanner3Illum1V + scanner1Scale * settings.Scanner2To3Factor * (this.Illumin1TranslationX - this.ScanRange / 2);
        Scanner3Illum2StartV = Scanner3Illum2V + scanner1Scale * settings.Scanner2To3Factor * (this.Illumin2TranslationX - this.ScanRange / 2);
        Scanner3Illum2EndV = Scanner3Illum2V + scanner1Scale * settings.Scanner2To3Factor * (this.Illumin2TranslationX + this.ScanRange / 2);

        // Scanner 4 only takes its offset and the rotation Z term, with side 2 negated as for
        // scanner 1.
        Scanner4Illum1V = this.Illumin1Scanner4Offset;
        Scanner4Illum2V = this.Illumin2Scanner4Offset;
        Scanner4Illum1V += this.Illumin1RotationZ * scanner3Scale;
        Scanner4Illum2V += -1.0 * this.Illumin2RotationZ * scanner3Scale;
    }

    /// <summary>
    /// Appends one ramp from the current position to the target over readoutTime plus a 5 µs hold,
    /// and returns the voltage left on the channel; side 1 takes priority when both sides are
    /// enabled.
    /// </summary>
    private double ProgramReadoutScanner(List<AcquisitionAOCommand> scannerCommands, int readoutTime, double positionV, double illum1V, double illum2V)
    {
        if (Illumin1Enable)
        {
            var deltaV = illum1V - positionV;
            // The slope is deltaV per time unit, so the voltage reaches the target exactly at the
            // end of the segment.
            scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / readoutTime));
            scannerCommands.Add(new AcquisitionAOCommand(5, illum1V, 0));
            return illum1V;
        }
        else if (!Illumin1Enable && Illumin2Enable)
        {
            var deltaV = illum2V - positionV;
            scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / readoutTime));
            scannerCommands.Add(new AcquisitionAOCommand(5, illum2V, 0));
            return illum2V;
        }
        else
        {
            // With no side enabled the position is held for the same total length.
            scannerCommands.Add(new AcquisitionAOCommand(readoutTime + 5, positionV, 0)); //repeat current state
            return positionV;
        }
    }

    /// <summary>
    /// Appends the exposure sweep and returns the final voltage; each branch totals the command
    /// length that CalculateAcquisitionCommand requested for the same flags and delay.
    /// </summary>
    private double ProgramAcquisitionScanner(List<AcquisitionAOCommand> scannerCommands, int exposureTime, int interIlluminationTime, double positionV, double illum1StartV, double illum1EndV, double illum2StartV, double illum2EndV, int delay)
    {
        if (Illumin1Enable && Illumin2Enable)
        {
            var deltaV = illum1EndV - illum1StartV;
            // exposureTime is a multiple of 1000 here, so the integer half is exact and the two
            // halves add back to exposureTime.
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum1StartV, deltaV / (exposureTime / 2)));
            if (delay > 0)
            {
                // Holds at the end of side 1 for the on-delay, matching the delay added in the DO
                // and frame timing.
                scannerCommands.Add(new AcquisitionAOCommand(delay, illum1EndV, 0));
            }

            deltaV = illum2StartV - illum1EndV;
            // The scanner ramps across the gap from the side 1 end to the side 2 start, so the
            // second sweep begins in place.
            scannerCommands.Add(new AcquisitionAOCommand(interIlluminationTime, illum1EndV, deltaV / interIlluminationTime));

            deltaV = illum2EndV - illum2StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum2StartV, deltaV / (exposureTime / 2)));

            // The final hold covers the closing 5 plus the second delay.
            scannerCommands.Add(new AcquisitionAOCommand(5 + delay, illum2EndV, 0));

            return illum2EndV;
        }
        else if (Illumin1Enable && !Illumin2Enable)
        {
            var deltaV = illum1EndV - illum1StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum1StartV, deltaV / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(5 + delay, illum1EndV, 0));
            return illum1EndV;
        }
        else if (!Illumin1Enable && Illumin2Enable)
        {
            var deltaV = illum2EndV - illum2StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum2StartV, deltaV / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(5 + delay, illum2EndV, 0));
            return illum2EndV;
        }
        else
        {
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime + 5 + delay, positionV, 0)); //repeat current state
            return positionV;
        }
    }

    /// <summary>
    /// Moves all four scanners from their stored positions to the photomanipulation starting point
    /// over 270 ms with the shutter open, then parks there for 30 ms with camera 2 enabled.
    /// </summary>
    public AcquisitionCommand CalculatePhotomanStartCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
    {
        // Scale relative to 25x detection magnification, so at 25x it equals
        // PhotomanScannerFactor.
        var scanScale = settings.PhotomanScannerFactor * (this.DetectionMagnification / PhotomanReferenceMagnification);

        int exposureTime = 270000;
        int parkingTime = 30000;

        double width = 0;
        double height = 0;
        // Projects the region width through the rotation angle: 0° puts it all on scanner 2
        // (height) and 90° all on scanner 1; non-ROI regions keep both at 0, so the scanners go to
        // the offsets themselves.
        if (this.PhotomanRegionType == RegionType.ROI)
        {
            width = this.PhotomanWidth * scanScale * Math.Sin(PhotomanRotation * Math.PI / 180);
            height = this.PhotomanWidth * scanScale * Math.Cos(PhotomanRotation * Math.PI / 180);
        }

        var cmdMainAo = driver.GetNewAcquisitionCommand(exposureTime + parkingTime);

        var cmdMainDo = new List<AcquisitionDOCommand>();
        // The shutter DO is high for the entire command.
        cmdMainDo.Add(new AcquisitionDOCommand(exposureTime + parkingTime, 1));
        cmdMainAo.ProgramDOChannel(settings.PhotomanShutterDO, cmdMainDo);

        var cmdScanner1Ao = new List<AcquisitionAOCommand>();
        // Scanner 1 ends at the low edge of the region, the same point where
        // CalculatePhotomanipulateCommand starts each scan.
        double startpoint1 = this.PhotomanScanner1Offset - width / 2;
        double delta1 = startpoint1 - Scanner1PositionV;
        cmdScanner1Ao.Add(new AcquisitionAOCommand(exposureTime, Scanner1PositionV, delta1 / exposureTime));
        // Stored before the command runs, so later commands treat the start point as the current
        // position.
        Scanner1PositionV = startpoint1;
        cmdScanner1Ao.Add(new AcquisitionAOCommand(parkingTime, startpoint1, 0));
        cmdMainAo.ProgramAOChannel(settings.Scanner1AO, cmdScanner1Ao);

        var cmdScanner2Ao = new List<AcquisitionAOCommand>();
        double startpoint2 = this.PhotomanScanner2Offset - height / 2;
        double delta2 = startpoint2 - Scanner2PositionV;
        cmdScanner2Ao.Add(new AcquisitionAOCommand(exposureTime, Scanner2PositionV, delta2 / exposureTime));
        Scanner2PositionV = startpoint2;
        cmdScanner2Ao.Add(new AcquisitionAOCommand(parkingTime, startpoint2, 0));
        cmdMainAo.ProgramAOChannel(settings.Scanner2AO, cmdScanner2Ao);

        var cmdScanner3Ao = new List<AcquisitionAOCommand>();
        double delta3 = this.PhotomanScanner3Offset - Scanner3PositionV;
        cmdScanner3Ao.Add(new AcquisitionAOCommand(exposureTime, Scanner3PositionV, delta3 / exposureTime));
        Scanner3PositionV = this.PhotomanScanner3Offset;
        cmdScanner3Ao.Add(new AcquisitionAOCommand(parkingTime, this.PhotomanScanner3Offset, 0));
        cmdMainAo.ProgramAOChannel(settings.Scanner3AO, cmdScanner3Ao);

        var cmdScanner4Ao = new List<AcquisitionAOCommand>();
        double delta4 = this.PhotomanScanner4Offset - Scanner4PositionV;
        cmdScanner4Ao.Add(new AcquisitionAOCommand(exposureTime, Scanner4PositionV, delta4 / exposureTime));
        Scanner4PositionV = this.PhotomanScanner4Offset;
        cmdScanner4Ao.Add(new AcquisitionAOCommand(parkingTime, this.PhotomanScanner4Offset, 0));
        cmdMainAo.ProgramAOChannel(settings.Scanner4AO, cmdScanner4Ao);

        // Camera 2 is triggered only in the parking period, after the scanners have arrived.
        var cmdCamera2Do = new List<AcquisitionDOCommand>();
        cmdCamera2Do.Add(new AcquisitionDOCommand(exposureTime, 0));
        cmdCamera2Do.Add(new AcquisitionDOCommand(parkingTime, 1));
        cmdMainAo.ProgramDOChannel(settings.Camera2DOChannel, cmdCamera2Do);

        var cmdFramesDo = new List<AcquisitionDOCommand>();
        // Frame is high for all but the final 5 µs.
        cmdFramesDo.Add(new AcquisitionDOCommand(exposureTime + parkingTime - 5, 1));
        cmdFramesDo.Add(new AcquisitionDOCommand(5, 0));
        cmdMainAo.ProgramDOChannel(settings.FrameDOChannel, cmdFramesDo);

        return cmdMainAo;
    }

    /// <summary>
    /// Sweeps scanners 1 and 2 across the region during the exposure with light on, sweeps them
    /// back during parking with light off, and returns them to the start point so the command can
    /// be repeated.
    /// </summary>
    public AcquisitionCommand CalculatePhotomanipulateCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
    {
        var scanScale = settings.PhotomanScannerFactor * (this.DetectionMagnification / PhotomanReferenceMagnification);

        // 20 ms becomes 20000 µs, followed by 10000 µs of parking.
        var exposureTime = this.PhotomanExposureTime * 1000;

        int parkingTime = 10000;

        double width = 0;
        double height = 0;
        if (this.PhotomanRegionType == RegionType.ROI)
        {
            width = this.PhotomanWidth * scanScale * Math.Sin(PhotomanRotation * Math.PI / 180);
            height = this.PhotomanWidth * scanScale * Math.Cos(PhotomanRotation * Math.PI / 180);
        }

        var cmdMainAo = driver.GetNewAcquisitionCommand(exposureTime + parkingTime);

        var cmdMainDo = new List<AcquisitionDOCommand>();
        cmdMainDo.Add(new AcquisitionDOCommand(exposureTime, 1));
        cmdMainDo.Add(new AcquisitionDOCommand(parkingTime, 1));
        // The shutter stays open through both exposure and parking.
        cmdMainAo.ProgramDOChannel(settings.PhotomanShutterDO, cmdMainDo);

        var cmdScanner1Ao = new List<AcquisitionAOCommand>();
        var startpoint = this.PhotomanScanner1Offset - width / 2;
        var endpoint = this.PhotomanScanner1Offset + width / 2;
        var deltaScanner1 = endpoint - startpoint;
        // Forward ramp from start to end over the exposure.
        cmdScanner1Ao.Add(new AcquisitionAOCommand(exposureTime, startpoint, deltaScanner1 / exposureTime));
        // Return ramp to the start over parkingTime - 5, then a 5 µs hold, so the segments total
        // exactly the command length and the channel ends at the start point.
        cmdScanner1Ao.Add(new AcquisitionAOCommand(parkingTime - 5, endpoint, -deltaScanner1 / (parkingTime - 5)));
        cmdScanner1Ao.Add(new AcquisitionAOCommand(5, startpoint, 0));
        // Matches the channel's final voltage, so a repeated call or a stop command starts from
        // here.
        Scanner1PositionV = startpoint;
        cmdMainAo.ProgramAOChannel(settings.Scanner1AO, cmdScanner1Ao);

        var cmdScanner2Ao = new List<AcquisitionAOCommand>();
        var startpoint2 = this.PhotomanScanner2Offset - height / 2;
        var endpoint2 = this.PhotomanScanner2Offset + height / 2;
        var deltaScanner2 = endpoint2 - startpoint2;
        cmdScanner2Ao.Add(new AcquisitionAOCommand(exposureTime, startpoint2, deltaScanner2 / exposureTime));
        cmdScanner2Ao.Add(new AcquisitionAOCommand(parkingTime - 5, endpoint2, -deltaScanner2 / (parkingTime - 5)));
        cmdScanner2Ao.Add(new AcquisitionAOCommand(5, startpoint2, 0));
        Scanner2PositionV = startpoint2;
        cmdMainAo.ProgramAOChannel(settings.Scanner2AO, cmdScanner2Ao);

        var cmdScanner3Ao = new List<AcquisitionAOCommand>();
        // Scanners 3 and 4 are held at their offsets for the whole command.
        cmdScanner3Ao.Add(new AcquisitionAOCommand(exposureTime + parkingTime, this.PhotomanScanner3Offset, 0));
        Scanner3PositionV = this.PhotomanScanner3Offset;
        cmdMainAo.ProgramAOChannel(settings.Scanner3AO, cmdScanner3Ao);

        var cmdScanner4Ao = new List<AcquisitionAOCommand>();
        cmdScanner4Ao.Add(new AcquisitionAOCommand(exposureTime + parkingTime, this.PhotomanScanner4Offset, 0));
        Scanner4PositionV = this.PhotomanScanner4Offset;
        cmdMainAo.ProgramAOChannel(settings.Scanner4AO, cmdScanner4Ao);

        // Internal sources use the illumination channels from the settings maps; otherwise a
        // single external source is driven from its own DO and AO channels.
        if (this.PhotomanInternal)
        {
            foreach (var intensity in this.PhotomanIntensities)
            {
                if (settings.IlluminDOChannels.ContainsKey(intensity.Key) && settings.IlluminAOChannels.ContainsKey(intensity.Key))
                {
                    var doChannel = settings.IlluminDOChannels[intensity.Key];
                    var aoChannel = settings.IlluminAOChannels[intensity.Key];

                    var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();
                    // A zero intensity keeps the gate low while the AO is still programmed, at 0
                    // V.
                    byte val = (byte)((intensity.Value == 0) ? 0 : 1);
                    cmdIlluminDoCommands.Add(new AcquisitionDOCommand(exposureTime, val));
                    cmdIlluminDoCommands.Add(new AcquisitionDOCommand(parkingTime, 0));
                    cmdMainAo.ProgramDOChannel(doChannel, cmdIlluminDoCommands);

                    var cmdIlluminAoCommands = new List<AcquisitionAOCommand>();
                    double aoVoltage = (intensity.Value / 100.0) * settings.IlluminAOMaxVoltage;

                    // Light only during the forward sweep; parking sets 0 V.
                    cmdIlluminAoCommands.Add(new AcquisitionAOCommand(exposureTime, aoVoltage, 0));
                    cmdIlluminAoCommands.Add(new AcquisitionAOCommand(parkingTime, 0, 0));

                    cmdMainAo.ProgramAOChannel(aoChannel, cmdIlluminAoCommands);
                }
            }
        }
        else
        {
            var cmdIlluminDoCommands = new List<AcquisitionDOCommand>();
            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
            cmdIlluminDoCommands.Add(new AcquisitionDOCommand(parkingTime, 0));
            cmdMainAo.ProgramDOChannel(settings.PhotomanExternalDO, cmdIlluminDoCommands);

            var cmdIlluminAoCommands = new List<AcquisitionAOCommand>();

            // Finds the calibration points around the requested percentage; the search expects
            // PhotomanExternalPercentage in ascending order, matched by index with
            // PhotomanExternalVoltage.
            int prevIndex = 0;
            int nextIndex = 0;
            for (int i = 0; i < settings.PhotomanExternalPercentage.Count; i++)
            {
                // Every entry at or below the target moves both indices forward; the first entry
                // at or above the target sets nextIndex and ends the search.
                if (settings.PhotomanExternalPercentage[i] <= PhotomanIntensityExternal)
                {
                    prevIndex = i;
                    nextIndex = i;
                }
                if (settings.PhotomanExternalPercentage[i] >= PhotomanIntensityExternal)
                {
                    nextIndex = i;
                    break;
                }
            }

            double voltage;

            // Equal indices occur on an exact match, below the first point and above the last
            // point, so the intensity is clamped to the table ends; with an empty table both stay
            // 0.
            if (prevIndex == nextIndex)
            {
                voltage = settings.PhotomanExternalVoltage[prevIndex];
            }
            else
            {
                // Linear interpolation: with percentages [0, 50, 100], voltages [0, 2, 5] and
                // target 75, the result is (75 - 50) / 50 * (5 - 2) + 2 = 3.5.
                voltage = (PhotomanIntensityExternal - settings.PhotomanExternalPercentage[prevIndex]) / (settings.PhotomanExternalPercentage[nextIndex] - settings.PhotomanExternalPercentage[prevIndex]) * (settings.PhotomanExternalVoltage[nextIndex] - settings.PhotomanExternalVoltage[prevIndex]) + settings.PhotomanExternalVoltage[prevIndex];
            }

            cmdIlluminAoCommands.Add(new AcquisitionAOCommand(exposureTime, voltage, 0));
            cmdIlluminAoCommands.Add(new AcquisitionAOCommand(parkingTime, 0, 0));

            cmdMainAo.ProgramAOChannel(settings.PhotomanExternalAO, cmdIlluminAoCommands);
        }

        var cmdCamera2Do = new List<AcquisitionDOCommand>();
        cmdCamera2Do.Add(new AcquisitionDOCommand(exposureTime, 1));
        // Camera 2 stays triggered through exposure and parking.
        cmdCamera2Do.Add(new AcquisitionDOCommand(parkingTime, 1));
        cmdMainAo.ProgramDOChannel(settings.Camera2DOChannel, cmdCamera2Do);

        var cmdFramesDo = new List<AcquisitionDOCommand>();
        cmdFramesDo.Add(new AcquisitionDOCommand(exposureTime + parkingTime - 5, 1));
        cmdFramesDo.Add(new AcquisitionDOCommand(5, 0));
        cmdMainAo.ProgramDOChannel(settings.FrameDOChannel, cmdFramesDo);

        return cmdMainAo;
    }

    /// <summary>
    /// Closes the shutter, stops camera 2 and ramps all four scanners from their stored positions
    /// to 0 V over 50 ms, resetting the shared positions to 0.
    /// </summary>
    public AcquisitionCommand CalculatePhotomanStopCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
    {
        int parkingTime = 50000;

        var cmdMainAo = driver.GetNewAcquisitionCommand(parkingTime);

        var cmdMainDo = new List<AcquisitionDOCommand>();
        cmdMainDo.Add(new AcquisitionDOCommand(parkingTime, 0));
        cmdMainAo.ProgramDOChannel(settings.PhotomanShutterDO, cmdMainDo);

        var cmdScanner1Ao = new List<AcquisitionAOCommand>();
        var startpoint = 0 - Scanner1PositionV;
        // The slope brings the channel from the stored voltage to 0 by the end of the parking
        // time.
        cmdScanner1Ao.Add(new AcquisitionAOCommand(parkingTime, Scanner1PositionV, startpoint / parkingTime));
        Scanner1PositionV = 0;
        cmdMainAo.ProgramAOChannel(settings.Scanner1AO, cmdScanner1Ao);

        var cmdScanner2Ao = new List<AcquisitionAOCommand>();
        var startpoint2 = 0 - Scanner2PositionV;
        cmdScanner2Ao.Add(new AcquisitionAOCommand(parkingTime, Scanner2PositionV, startpoint2 / parkingTime));
        Scanner2PositionV = 0;
        cmdMainAo.ProgramAOChannel(settings.Scanner2AO, cmdScanner2Ao);

        var cmdScanner3Ao = new List<AcquisitionAOCommand>();
        var startpoint3 = 0 - Scanner3PositionV;
        cmdScanner3Ao.Add(new AcquisitionAOCommand(parkingTime, Scanner3PositionV, startpoint3 / parkingTime));
        Scanner3PositionV = 0;
        cmdMainAo.ProgramAOChannel(settings.Scanner3AO, cmdScanner3Ao);

        var cmdScanner4Ao = new List<AcquisitionAOCommand>();
        var startpoint4 = 0 - Scanner4PositionV;
        cmdScanner4Ao.Add(new AcquisitionAOCommand(parkingTime, Scanner4PositionV, startpoint4 / parkingTime));
        Scanner4PositionV = 0;
        cmdMainAo.ProgramAOChannel(settings.Scanner4AO, cmdScanner4Ao);

        var cmdCamera2Do = new List<AcquisitionDOCommand>();
        cmdCamera2Do.Add(new AcquisitionDOCommand(parkingTime, 0));
        cmdMainAo.ProgramDOChannel(settings.Camera2DOChannel, cmdCamera2Do);

        var cmdFramesDo = new List<AcquisitionDOCommand>();
        // Frame stays high until the final 5 µs, as in the other photomanipulation commands.
        cmdFramesDo.Add(new AcquisitionDOCommand(parkingTime - 5, 1));
        cmdFramesDo.Add(new AcquisitionDOCommand(5, 0));
        cmdMainAo.ProgramDOChannel(settings.FrameDOChannel, cmdFramesDo);

        return cmdMainAo;
    }

}
