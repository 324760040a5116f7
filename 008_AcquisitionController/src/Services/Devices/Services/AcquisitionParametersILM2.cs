/*
 * Turns sample, illumination and photomanipulation settings into timed I/O programs. Each program
 * is a list of digital on/off segments and analog voltage segments per output channel, gathered in
 * an AcquisitionCommands object. Readout and acquisition programs first derive scanner voltage
 * endpoints in CalculateScannerVoltages and then emit segments for the four scanners, the
 * illumination channels, two camera triggers and a frame trigger; the photomanipulation programs
 * derive their endpoints from the region shape instead. The static Scanner*PositionV fields
 * remember where each scanner was left, so each program ramps from the previous end voltage and
 * the programs must be generated in the order they run: readout parks, acquisition sweeps,
 * photoman start parks, photomanipulate sweeps, stop returns to zero. Within each program built
 * here, every channel's segment durations add up to the same total.
 */
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Devices.Models;
using Photomanipulation.Models;
using System;
using System.Collections.Generic;

namespace AcquisitionController.Services.Devices.Services;

/// <summary>
///         Internal data container class for acquisition parameters. 
///         Used for calculating I/O commands based on sample properties and microscope settings.
/// </summary>
internal class AcquisitionParametersILM2
{
    /// <summary>
    /// Pulses and PulseWidth drive the hard-pulsing test and pulse timing in
    /// CalculateAcquisitionCommand: pulseRatio = PulseWidth * Pulses / ScanRange, so a ScanRange of
    /// 2 gives 0.2 / 0.4 = 0.5, and each exposure window is cut into five on-pulses.
    /// </summary>
    private const int Pulses = 5;
    private const double PulseWidth = 0.2;
    /// <summary>
    /// Durations here are in microseconds. LaserDelayOn is the extra hold appended to each exposure
    /// window unless hard pulsing is chosen; LaserDelayOff is the low lead-in placed before the
    /// illumination DO asserts in non-pulsed mode.
    /// </summary>
    private const int LaserDelayOn = 250;
    private const int LaserDelayOff = 250;
    /// <summary>
    /// Reference magnification and refractive index normalise the scanner factors: at magnification
    /// 10 and index 1.333 both prefactors in CalculateScannerVoltages equal the raw Scanner1Factor
    /// and Scanner3Factor.
    /// </summary>
    private const int ReferenceMagnification = 10;
    private const double ReferenceRefractiveIndex = 1.333;
    /// <summary>
    /// Divides DetectionMagnification in the photomanipulation scale factor, so at detection
    /// magnification 25 the scale factor equals PhotomanScannerFactor.
    /// </summary>
    public const int PhotomanReferenceMagnification = 25;
    /// <summary>
    /// Time grain handed to every AcquisitionCommands built here; most channels end on one segment
    /// of this length, and pulse times are rounded down to multiples of it.
    /// </summary>
    private const int TickDuration = 5;
    /// <summary>
    /// Passed with TickDuration to each AcquisitionCommands; the photoman start program's 270000 +
    /// 30000 equals it.
    /// </summary>
    private const int MaxCommandDuration = 300000;

    /// <summary>
    /// Static, so shared by every instance: the voltage each scanner program last ended on. Each
    /// Calculate*Command ramps from here and writes its end voltage back, so generating programs
    /// out of run order makes the first ramp start from the wrong voltage.
    /// </summary>
    private static double Scanner1PositionV = 0.0;
    private static double Scanner2PositionV = 0.0;
    private static double Scanner3PositionV = 0.0;
    private static double Scanner4PositionV = 0.0;

    /// <summary>
    /// Recomputed by CalculateScannerVoltages on every readout or acquisition call. Start/End pairs
    /// are sweep endpoints for scanners 1 to 3; the plain V values are the bases they are built on,
    /// and for scanner 4 they are the final voltages.
    /// </summary>
    private double Scanner1Illum1V = 0.0;
    private double Scanner1Illum2V = 0.0;
    private double Scanner2Illum1V = 0.0;
    private double Scanner2Illum2V = 0.0;
    private double Scanner1Illum1StartV = 0.0;
    private double Scanner1Illum1EndV = 0.0;
    private double Scanner1Illum2StartV = 0.0;
    private double Scanner1Illum2EndV = 0.0;
    private double Scanner2Illum1StartV = 0.0;
    private double Scanner2Illum1EndV = 0.0;
    private double Scanner2Illum2StartV = 0.0;
    private double Scanner2Illum2EndV = 0.0;
    private double Scanner3Illum1V = 0.0;
    private double Scanner3Illum2V = 0.0;
    private double Scanner3Illum1StartV = 0.0;
    private double Scanner3Illum1EndV = 0.0;
    private double Scanner3Illum2StartV = 0.0;
    private double Scanner3Illum2EndV = 0.0;
    private double Scanner4Illum1V = 0.0;
    private double Scanner4Illum2V = 0.0;

    /// <summary>
    /// Milliseconds; multiplied by 1000 into microseconds before use.
    /// </summary>
    public int ExposureTime { get; set; } = 100;
    public int ReadoutTime { get; set; } = 11;
    /// <summary>
    /// Sweep length laid symmetrically around each TranslationX as plus and minus ScanRange / 2.
    /// Zero gives no sweep and makes pulseRatio +Infinity through double division, so hard pulsing
    /// is never chosen.
    /// </summary>
    public double ScanRange { get; set; } = 0.0;
    public bool Camera1Enabled { get; set; } = true;
    public bool Camera2Enabled { get; set; } = true;
    public bool Illumin1Enable { get; set; } = true;
    public bool Illumin2Enable { get; set; } = true;
    public double Illumin1TranslationX { get; set; } = 0.0;
    public double Illumin1RotationX { get; set; } = 0.0;
    public double Illumin1TranslationZ { get; set; } = 0.0;
    public double Illumin1RotationZ { get; set; } = 0.0;
    public double Illumin1Scanner1Offset { get; set; } = 0.0;
    public double Illumin1Scanner2Offset { get; set; } = 0.0;
    public double Illumin1Scanner3Offset { get; set; } = 0.0;
    public double Illumin1Scanner4Offset { get; set; } = 0.0;
    public double Illumin2TranslationX { get; set; } = 0.0;
    public double Illumin2RotationX { get; set; } = 0.0;
    public double Illumin2TranslationZ { get; set; } = 0.0;
    public double Illumin2RotationZ { get; set; } = 0.0;
    public double Illumin2Scanner1Offset { get; set; } = 0.0;
    public double Illumin2Scanner2Offset { get; set; } = 0.0;
    public double Illumin2Scanner3Offset { get; set; } = 0.0;
    public double Illumin2Scanner4Offset { get; set; } = 0.0;
    /// <summary>
    /// Keys are illumination channel names looked up in settings.IlluminDOChannels and
    /// IlluminAOChannels; values are percent of IlluminAOMaxVoltage, and a value of zero keeps that
    /// channel's DO low while keeping its timing.
    /// </summary>
    public Dictionary<string, double> IlluminIntensities { get; set; } = new();
    public bool PulsedIlluminationEnabled { get; set; } = false;
    /// <summary>
    /// Required init-only values: the magnifications and refractive index must be given at
    /// construction and stay fixed, since they scale every scanner voltage.
    /// </summary>
    public required double IlluminationMagnification { get; init; }
    public required double DetectionMagnification { get; init; }
    public required double RefractiveIndex { get; init; }
    /// <summary>
    /// Keyed like IlluminIntensities and read only when PhotomanInternal is true; a foreach over
    /// null throws NullReferenceException, so it must be set in that case.
    /// </summary>
    public Dictionary<string, double>? PhotomanIntensities { get; set; }
    public bool PhotomanInternal { get; set; } = true;
    public double PhotomanIntensityExternal { get; set; } = 0.0;
    public int PhotomanExposureTime { get; set; } = 20;
    public RegionType PhotomanRegionType { get; set; }
    public double PhotomanWidth { get; set; } = 0.0;
    public double PhotomanHeight { get; set; } = 0.0;
    public double PhotomanRotation { get; set; } = 0.0;
    public double PhotomanScanner1Offset { get; set; } = 0.0;
    public double PhotomanScanner2Offset { get; set; } = 0.0;
    public double PhotomanScanner3Offset { get; set; } = 0.0;
    public double PhotomanScanner4Offset { get; set; } = 0.0;

    /// <summary>
    /// Program for the camera readout gap: scanners ramp from their stored positions to the start
    /// of the next sweep, illumination stays dark, cameras drop for the first half and assert for
    /// the second, and the frame trigger is high. Each channel lasts wholeReadout + TickDuration; a
    /// CameraReadoutTime of 11 gives 11000, 22000 and 22005 microseconds.
    /// </summary>
    public AcquisitionCommands CalculateReadoutCommand(AcquisitionControllerComponentSettings settings,
        AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        // calculate scanner voltages
        CalculateScannerVoltages(settings, objectiveSettings);

        // calculate used I/O times
        var halfReadout = settings.CameraReadoutTime * 1000; // cam-1 readout [us]
        // Scanners move across the whole span while the camera triggers switch at its midpoint.
        var wholeReadout = 2 * halfReadout; // cam-2 readout [us]

        // create scanner program commands
        var acqCommands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        // AO1 command
        var scannerCommands1 = new List<AcquisitionAOCommand>();
        // The returned target voltage is stored, so the next acquisition sweep starts from where
        // this parks the scanner.
        Scanner1PositionV = ProgramReadoutScanner(scannerCommands1, wholeReadout, Scanner1PositionV,
            Scanner1Illum1StartV, Scanner1Illum2StartV);
        acqCommands.AddAOCommands((byte)settings.Scanner1AO, scannerCommands1);

        // AO2 command
        var scannerCommands2 = new List<AcquisitionAOCommand>();
        Scanner2PositionV = ProgramReadoutScanner(scannerCommands2, wholeReadout, Scanner2PositionV,
            Scanner2Illum1StartV, Scanner2Illum2StartV);
        acqCommands.AddAOCommands((byte)settings.Scanner2AO, scannerCommands2);

        // AO3 command
        var scannerCommands3 = new List<AcquisitionAOCommand>();
        Scanner3PositionV = ProgramReadoutScanner(scannerCommands3, wholeReadout, Scanner3PositionV,
            Scanner3Illum1StartV, Scanner3Illum2StartV);
        acqCommands.AddAOCommands((byte)settings.Scanner3AO, scannerCommands3);

        // AO4 command
        var scannerCommands4 = new List<AcquisitionAOCommand>();
        // Scanner 4 has no sweep, so it moves straight to its fixed per-illumination voltage.
        Scanner4PositionV = ProgramReadoutScanner(scannerCommands4, wholeReadout, Scanner4PositionV, Scanner4Illum1V,
            Scanner4Illum2V);
        acqCommands.AddAOCommands((byte)settings.Scanner4AO, scannerCommands4);

        // DO & AO command(s)
        foreach (var pair in IlluminIntensities)
        {
            // Channels missing from either map are skipped, so neither a DO nor an AO program is
            // emitted for them.
            if (!settings.IlluminDOChannels.ContainsKey(pair.Key) ||
                !settings.IlluminAOChannels.ContainsKey(pair.Key)) continue;
            var illuminDO = settings.IlluminDOChannels[pair.Key];
            var illuminAO = settings.IlluminAOChannels[pair.Key];

            var channelCommands = new List<AcquisitionDOCommand>();
            // DO low and AO at zero for the whole readout plus a tick, keeping illumination dark
            // while the scanners reposition.
            channelCommands.Add(new AcquisitionDOCommand(wholeReadout + TickDuration, false));
            acqCommands.AddDOCommands((byte)illuminDO, channelCommands);

            var sidechannelCommands = new List<AcquisitionAOCommand>();
            sidechannelCommands.Add(new AcquisitionAOCommand(wholeReadout + TickDuration, 0.0, 0.0));
            acqCommands.AddAOCommands((byte)illuminAO, sidechannelCommands);
        }

        // DO commands
        // camera 1 trigger
        var cameraCommands1 = new List<AcquisitionDOCommand>();
        // Low for the first half; the second segment asserts only if the camera is enabled, and a
        // disabled camera gets a low segment of the same length so the channel still ends with the
        // others.
        cameraCommands1.Add(new AcquisitionDOCommand(halfReadout, false));
        if (Camera1Enabled)
        {
            cameraCommands1.Add(new AcquisitionDOCommand(halfReadout + TickDuration,
                true));
        }
        else
        {
            cameraCommands1.Add(new AcquisitionDOCommand(halfReadout + TickDuration, false));
        }

        acqCommands.AddDOCommands((byte)settings.Camera1DOChannel, cameraCommands1);

        // camera 2 trigger
        var cameraCommands2 = new List<AcquisitionDOCommand>();
        cameraCommands2.Add(new AcquisitionDOCommand(halfReadout, false));
        if (Camera2Enabled)
        {
            cameraCommands2.Add(new AcquisitionDOCommand(halfReadout + TickDuration,
                true));
        }
        else
        {
            cameraCommands2.Add(new AcquisitionDOCommand(halfReadout + TickDuration, false));
        }

        acqCommands.AddDOCommands((byte)settings.Camera2DOChannel, cameraCommands2);

        // frame trigger
        var frameCommands = new List<AcquisitionDOCommand>();
        // High for the whole readout, then low for one tick, ending together with the other
        // channels.
        frameCommands.Add(new AcquisitionDOCommand(wholeReadout, true));
        frameCommands.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.FrameDOChannel, frameCommands);

        return acqCommands;
    }

    /// <summary>
    /// Exposure program: each enabled illumination gets one sweep of scanners 1 to 3 from its Start
    /// to its End voltage. With both enabled the exposure is split into two halves separated by
    /// interExposureTime, during which the scanners cross from illumination 1's end to illumination
    /// 2's start. The first scanner segment begins at the Start voltage rather than the stored
    /// position, so the scanners must already be there, as CalculateReadoutCommand leaves them.
    /// </summary>
    public AcquisitionCommands CalculateAcquisitionCommand(AcquisitionControllerComponentSettings settings,
        AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        // calculate scanner voltages
        CalculateScannerVoltages(settings, objectiveSettings);

        // calculate used I/O times

        // exposure (Cam 1)
        var exposureTime = ExposureTime * 1000; // cam-1 exposure [us]

        // how were the illuminations arranged:  1/2illum, 2/0illum, 0/2illum
        var illuminationCount = 0;
        // Counts enabled illuminations as 0, 1 or 2; the count scales lineTime.
        if ((Illumin1Enable && !Illumin2Enable) || (!Illumin1Enable && Illumin2Enable))
        {
            illuminationCount = 1; // illum 1 xor illum 2 enabled
        }
        else if (Illumin1Enable && Illumin2Enable)
        {
            illuminationCount = 2; // illum 1 and illum 2 enabled
        }

        // start moving, readout/camcs assert, wait for end of exposure, stop move, unassert
        var lineTime = illuminationCount * ScanRange * Pulses / PulseWidth / exposureTime;
        var pulseRatio = PulseWidth / (ScanRange / Pulses);
        // Hard pulsing needs the flag, lineTime at most 1 and pulseRatio below 1; when chosen,
        // laserDelay becomes 0 and no extra hold is appended to the exposure windows.
        var pulsedHard = PulsedIlluminationEnabled && lineTime <= 1 && pulseRatio < 1;
        var laserDelay = pulsedHard ? 0 : LaserDelayOn;
        var interExposureTime = 5000;

        // How long the camera triggers stay high. Both illuminations non-pulsed with a 100000
        // exposure give 100000 + 5000 + 500 = 105500; one illumination gives 100250. Every other
        // channel's segments add up to this plus the closing tick.
        var totalTime = (Illumin1Enable && Illumin2Enable) ? exposureTime + interExposureTime + (2 * laserDelay) :
            exposureTime + laserDelay;

        var acqCommands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        // AO1 commands
        var scannerCommands1 = new List<AcquisitionAOCommand>();
        // The sweep end is stored, so the next readout ramps from there back to a start voltage.
        Scanner1PositionV = ProgramAcquisitionScanner(scannerCommands1, exposureTime, interExposureTime,
            Scanner1PositionV, Scanner1Illum1StartV, Scanner1Illum1EndV, Scanner1Illum2StartV, Scanner1Illum2EndV,
            laserDelay);
        acqCommands.AddAOCommands((byte)settings.Scanner1AO, scannerCommands1);

        // AO2 commands
        var scannerCommands2 = new List<AcquisitionAOCommand>();
        Scanner2PositionV = ProgramAcquisitionScanner(scannerCommands2, exposureTime, interExposureTime,
            Scanner2PositionV, Scanner2Illum1StartV, Scanner2Illum1EndV, Scanner2Illum2StartV, Scanner2Illum2EndV,
            laserDelay);
        acqCommands.AddAOCommands((byte)settings.Scanner2AO, scannerCommands2);

        // AO3 commands
        var scannerCommands3 = new List<AcquisitionAOCommand>();
        Scanner3PositionV = ProgramAcquisitionScanner(scannerCommands3, exposureTime, interExposureTime,
            Scanner3PositionV, Scanner3Illum1StartV, Scanner3Illum1EndV, Scanner3Illum2StartV, Scanner3Illum2EndV,
            laserDelay);
        acqCommands.AddAOCommands((byte)settings.Scanner3AO, scannerCommands3);

        // AO4 commands
        var scannerCommands4 = new List<AcquisitionAOCommand>();
        // Scanner 4 gets the same voltage as start and end, so both windows have zero slope; it
        // only moves during the gap between the two illuminations.
        Scanner4PositionV = ProgramAcquisitionScanner(scannerCommands4, exposureTime, interExposureTime,
            Scanner4PositionV, Scanner4Illum1V, Scanner4Illum1V, Scanner4Illum2V, Scanner4Illum2V, laserDelay);
        acqCommands.AddAOCommands((byte)settings.Scanner4AO, scannerCommands4);

        // DO & AO command(s)
        foreach (var pair in IlluminIntensities)
        {
            if (!settings.IlluminDOChannels.ContainsKey(pair.Key) ||
                !settings.IlluminAOChannels.ContainsKey(pair.Key)) continue;
            var illuminDO = settings.IlluminDOChannels[pair.Key];
            var illuminAO = settings.IlluminAOChannels[pair.Key];
            if ((Illumin1Enable && !Illumin2Enable) || (!Illumin1Enable && Illumin2Enable))
            {
                var channelCommands = new List<AcquisitionDOCommand>();

                // A zero intensity still emits the full timing but keeps the DO low.
                var assert = pair.Value != 0.0;
                if (pulsedHard == false)
                {
                    // The DO stays low for LaserDelayOff after the scanner sweep begins, then
                    // stays high for the rest of the exposure plus laserDelay, so it spans
                    // exposure + laserDelay before the closing tick, like the AO and camera
                    // channels.
                    channelCommands.Add(new AcquisitionDOCommand(LaserDelayOff, false));

                    channelCommands.Add(new AcquisitionDOCommand(exposureTime - LaserDelayOff + laserDelay,
                        assert));
                }
                else
                {
                    // Five pulses and four gaps, with gap / pulse = (1 - pr) / pr, fill the
                    // exposure when tOn = exposure * pr / (4 + pr), rounded down to a tick
                    // multiple. Example: exposure 100000 and pr 0.5 give 11111.1, rounded to
                    // 11110.
                    var tOn = TickDuration *
                              (int)(exposureTime * pulseRatio / (Pulses - 1 + pulseRatio) / TickDuration);
                    // With pr 0.5 the gap equals the pulse, 11110; rounding down keeps 5 * tOn + 4
                    // * tOff no larger than the exposure.
                    var tOff = TickDuration * (int)(tOn * (1.0 - pulseRatio) / pulseRatio / TickDuration);
                    // What rounding left over: 100000 - 9 * 11110 = 10.
                    var tExpRest = exposureTime - ((Pulses * tOn) + ((Pulses - 1) * tOff));
                    // The leftover is spread over the five pulses in whole ticks: 10 / 5 / 5 = 0
                    // by integer division, so tOn is unchanged; a leftover of 50 would lengthen
                    // each pulse by 10. The recomputed rest is appended as a low segment only when
                    // positive, so the channel spans the exposure exactly.
                    tOn += TickDuration * (tExpRest / TickDuration / Pulses);
                    tExpRest = exposureTime - ((Pulses * tOn) + ((Pulses - 1) * tOff));
                    // Four on/off pairs and then a final pulse, so no gap follows the last pulse.
                    for (int i = 0; i < (Pulses - 1); i++)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                        channelCommands.Add(new AcquisitionDOCommand(tOff, false));
                    }

                    channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                    if (tExpRest > 0)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tExpRest, false));
                    }
                }

                channelCommands.Add(new AcquisitionDOCommand(TickDuration, false));
                acqCommands.AddDOCommands((byte)illuminDO, channelCommands);
            }
            else if (Illumin1Enable && Illumin2Enable)
            {
                var channelCommands = new List<AcquisitionDOCommand>();

                var assert = pair.Value != 0.0;
                if (pulsedHard == false)
                {
                    channelCommands.Add(new AcquisitionDOCommand(LaserDelayOff, false));

                    // Each half is a low LaserDelayOff lead-in followed by a high segment; a
                    // 100000 exposure without pulsing gives 250 low and then 50000 high per half.
                    channelCommands.Add(new AcquisitionDOCommand((exposureTime / 2) - LaserDelayOff + laserDelay,
                        assert));

                    // Low during the gap while the scanners move from illumination 1's end to
                    // illumination 2's start.
                    channelCommands.Add(new AcquisitionDOCommand(interExposureTime, false));

                    channelCommands.Add(new AcquisitionDOCommand(LaserDelayOff, false));

                    channelCommands.Add(new AcquisitionDOCommand((exposureTime / 2) - LaserDelayOff + laserDelay,
                        assert));
                }
                else
                {
                    // Same rounding applied per half: exposure / 2 = 50000 and pr 0.5 give tOn =
                    // tOff = 5555 and a rest of 5 after the fifth pulse.
                    var tOn = TickDuration *
                              (int)((exposureTime / 2) * pulseRatio / (Pulses - 1 + pulseRatio) / TickDuration);
                    var tOff = TickDuration * (int)(tOn * (1.0 - pulseRatio) / pulseRatio / TickDuration);
                    var tExpRest = (exposureTime / 2) - ((Pulses * tOn) + ((Pulses - 1) * tOff));
                    tOn += TickDuration * (tExpRest / TickDuration / Pulses);
                    tExpRest = (exposureTime / 2) - ((Pulses * tOn) + ((Pulses - 1) * tOff));
                    for (int i = 0; i < (Pulses - 1); i++)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                        channelCommands.Add(new AcquisitionDOCommand(tOff, false));
                    }

                    channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                    if (tExpRest > 0)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tExpRest, false));
                    }

                    // Dark gap between the two pulse trains.
                    channelCommands.Add(new AcquisitionDOCommand(interExposureTime, false));

                    for (int i = 0; i < (Pulses - 1); i++)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                        channelCommands.Add(new AcquisitionDOCommand(tOff, false));
                    }

                    channelCommands.Add(new AcquisitionDOCommand(tOn, assert));
                    if (tExpRest > 0)
                    {
                        channelCommands.Add(new AcquisitionDOCommand(tExpRest, false));
                    }
                }

                channelCommands.Add(new AcquisitionDOCommand(TickDuration, false));
                acqCommands.AddDOCommands((byte)illuminDO, channelCommands);
            }
            else
            {
                var channelCommands = new List<AcquisitionDOCommand>();

                // No illumination enabled: a single low segment of the length the other channels
                // use.
                channelCommands.Add(new AcquisitionDOCommand(exposureTime + TickDuration + laserDelay, false));
                acqCommands.AddDOCommands((byte)illuminDO, channelCommands);
            }

            if (Illumin1Enable || Illumin2Enable)
            {
                var sidechannelCommands = new List<AcquisitionAOCommand>();

                // Percent to volts: 50 with an IlluminAOMaxVoltage of 5 gives 2.5. The level is
                // held across both windows and the gap and is zeroed only in the closing tick.
                var illumVoltage = pair.Value / 100.0 * settings.IlluminAOMaxVoltage;
                sidechannelCommands.Add(new AcquisitionAOCommand(exposureTime + laserDelay, illumVoltage, 0.0));

                if (Illumin1Enable && Illumin2Enable)
                {
                    sidechannelCommands.Add(new AcquisitionAOCommand(interExposureTime + laserDelay, illumVoltage, 0.0));
                }

                sidechannelCommands.Add(new AcquisitionAOCommand(TickDuration, 0.0, 0.0));
                acqCommands.AddAOCommands((byte)illuminAO, sidechannelCommands);
            }
            else
            {
                var sidechannelCommands = new List<AcquisitionAOCommand>();

                sidechannelCommands.Add(new AcquisitionAOCommand(exposureTime + laserDelay + TickDuration, 0.0, 0.0));
                acqCommands.AddAOCommands((byte)illuminAO, sidechannelCommands);
            }
        }

        // camera 1 trigger
        var cameraCommands1 = new List<AcquisitionDOCommand>();
        if (Camera1Enabled)
        {
            // Asserted for totalTime and dropped for the closing tick; a disabled camera is held
            // low for the same span.
            cameraCommands1.Add(new AcquisitionDOCommand(totalTime, true));
        }
        else
        {
            cameraCommands1.Add(new AcquisitionDOCommand(totalTime, false));
        }

        cameraCommands1.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.Camera1DOChannel, cameraCommands1);

        // camera 2 trigger
        var cameraCommands2 = new List<AcquisitionDOCommand>();
        if (Camera2Enabled)
        {
            cameraCommands2.Add(new AcquisitionDOCommand(totalTime, true));
        }
        else
        {
            cameraCommands2.Add(new AcquisitionDOCommand(totalTime, false));
        }

        cameraCommands2.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.Camera2DOChannel, cameraCommands2);

        // frame trigger
        var frameCommands = new List<AcquisitionDOCommand>();
        // High for each illumination window including its laser delay; the second segment is added
        // only when both are enabled and also covers the gap.
        frameCommands.Add(new AcquisitionDOCommand(exposureTime + laserDelay, true));
        if (Illumin1Enable && Illumin2Enable)
        {
            frameCommands.Add(new AcquisitionDOCommand(interExposureTime + laserDelay, true));
        }

        frameCommands.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.FrameDOChannel, frameCommands);

        return acqCommands;
    }

    /// <summary>
    /// Converts offsets, translations, rotations and ScanRange into the scanner voltage endpoints.
    /// preFactor_1 grows with illumination magnification, while preFactor_3 shrinks with it and
    /// grows with refractive index: at magnification 20 and index 1.333, preFactor_1 doubles and
    /// preFactor_3 halves relative to the raw factors.
    /// </summary>
    private void CalculateScannerVoltages(AcquisitionControllerComponentSettings settings,
        AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
    {
        // Calculate the base factors for the scanning functions
        var preFactor_1 = settings.Scanner1Factor * (IlluminationMagnification / ReferenceMagnification);
        var preFactor_3 = settings.Scanner3Factor *
                          ((ReferenceMagnification * RefractiveIndex) /
                           (IlluminationMagnification * ReferenceRefractiveIndex)
                          );

        // Initialize voltage values with intermediate variables to avoid repeated calculations
        Scanner1Illum1V = Illumin1Scanner1Offset;
        Scanner1Illum2V = Illumin2Scanner1Offset;
        // Z translation and Z rotation shift scanner 1's base voltage; the rotation enters with
        // opposite sign for illumination 2.
        Scanner1Illum1V += (Illumin1TranslationZ * preFactor_1) + (Illumin1RotationZ * preFactor_3);
        Scanner1Illum2V += (Illumin2TranslationZ * preFactor_1) + (-1.0 * Illumin2RotationZ * preFactor_3);
        // Illumination 1 sweeps from TranslationX + ScanRange / 2 to TranslationX - ScanRange / 2,
        // while illumination 2 sweeps the other way, scaled by the objective's tilt factor.
        // Example: TranslationX 0, ScanRange 2, tilt 1 and preFactor_1 1 move illumination 1 from
        // +1 to -1 around its base.
        Scanner1Illum1StartV = Scanner1Illum1V + (objectiveSettings.Illumin1TiltFactor * preFactor_1 *
                                                  (Illumin1TranslationX + (ScanRange / 2.0)));
        Scanner1Illum1EndV = Scanner1Illum1V + (objectiveSettings.Illumin1TiltFactor * preFactor_1 *
                                                (Illumin1TranslationX - (ScanRange / 2.0)));
        Scanner1Illum2StartV = Scanner1Illum2V + (objectiveSettings.Illumin2TiltFactor * preFactor_1 *
                                                  (Illumin2TranslationX - (ScanRange / 2.0)));
        Scanner1Illum2EndV = Scanner1Illum2V + (objectiveSettings.Illumin2TiltFactor * preFactor_1 *
                                                (Illumin2TranslationX + (ScanRange / 2.0)));

        // Initialize voltage values for illuminator 1 and 2 for scanner 2
        Scanner2Illum1V = Illumin1Scanner2Offset;
        Scanner2Illum2V = Illumin2Scanner2Offset;

        // Compute start and end voltage values for light illuminator 1
        Scanner2Illum1StartV = Scanner2Illum1V - (1.0 * (1.0 + settings.Scanner2To3Factor) * preFactor_1 *
                                                  (Illumin1TranslationX + (ScanRange / 2.0))) +
                               (Illumin1RotationX * preFactor_3);
        Scanner2Illum1EndV = Scanner2Illum1V - (1.0 * (1.0 + settings.Scanner2To3Factor) * preFactor_1 *
                                                (Illumin1TranslationX - (ScanRange / 2.0))) +
                             (Illumin1RotationX * preFactor_3);

        // Compute start and end voltage values for light illuminator 2
        Scanner2Illum2StartV = Scanner2Illum2V - (1.0 * (1.0 + settings.Scanner2To3Factor) * preFactor_1 *
                                                  (Illumin2TranslationX - (ScanRange / 2.0))) +
                               (Illumin2RotationX * preFactor_3);
        Scanner2Illum2EndV = Scanner2Illum2V - (1.0 * (1.0 + settings.Scanner2To3Factor) * preFactor_1 *
                                                (Illumin2TranslationX + (ScanRange / 2.0))) +
                             (Illumin2RotationX * preFactor_3);

        // Initialize voltage values for illuminator 1 and illuminator 2 for scanner 3
        Scanner3Illum1V = Illumin1Scanner3Offset;
        Scanner3Illum2V = Illumin2Scanner3Offset;

        // Calculate intermediate variables used to minimize repeated calculations
        Scanner3Illum1V += -1.0 * Illumin1RotationX * preFactor_3;
        Scanner3Illum2V += -1.0 * Illumin2RotationX * preFactor_3;

        Scanner3Illum1StartV = Scanner3Illum1V + (preFactor_1 * settings.Scanner2To3Factor *
                                                  (Illumin1TranslationX + (ScanRange / 2.0)));
        Scanner3Illum1EndV = Scanner3Illum1V + (preFactor_1 * settings.Scanner2To3Factor *
                                                (Illumin1TranslationX - (ScanRange / 2.0)));
        Scanner3Illum2StartV = Scanner3Illum2V + (preFactor_1 * settings.Scanner2To3Factor *
                                                  (Illumin2TranslationX - (ScanRange / 2.0)));
        Scanner3Illum2EndV = Scanner3Illum2V + (preFactor_1 * settings.Scanner2To3Factor *
                                                (Illumin2TranslationX + (ScanRange / 2.0)));

        // Initialize voltages
        Scanner4Illum1V = Illumin1Scanner4Offset;
        Scanner4Illum2V = Illumin2Scanner4Offset;

        // Adjust voltages for scanner 4
        Scanner4Illum1V += Illumin1RotationZ * preFactor_3;
        Scanner4Illum2V += -1.0 * Illumin2RotationZ * preFactor_3;
    }

    /// <summary>
    /// Ramps linearly from positionV to the target over readoutTime, with the third argument being
    /// total move / duration, a per-microsecond rate, and then holds the target for a tick.
    /// Illumination 1 takes precedence when both are enabled because the acquisition sweep begins
    /// with it. The returned voltage becomes the stored position.
    /// </summary>
    private double ProgramReadoutScanner(List<AcquisitionAOCommand> scannerCommands, int readoutTime, double positionV,
        double illum1V, double illum2V)
    {
        if (Illumin1Enable)
        {
            var moveDist = illum1V - positionV;
            scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, moveDist / readoutTime));
            scannerCommands.Add(new AcquisitionAOCommand(TickDuration, illum1V, 0.0));
            return illum1V;
        }

        if (!Illumin1Enable && Illumin2Enable)
        {
            var moveDist = illum2V - positionV;
            scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, moveDist / readoutTime));
            scannerCommands.Add(new AcquisitionAOCommand(TickDuration, illum2V, 0.0));
            return illum2V;
        }

        // No illumination: hold still for the same readoutTime + tick so the channel length
        // matches.
        scannerCommands.Add(new AcquisitionAOCommand(readoutTime + TickDuration, positionV, 0.0));
        return positionV;
    }

    /// <summary>
    /// Scanner segments for one exposure. Each branch totals exposureTime + TickDuration + delay,
    /// plus interIlluminationTime + delay when both illuminations are enabled, matching the camera
    /// and illumination channels. positionV is used only when neither illumination is enabled.
    /// </summary>
    private double ProgramAcquisitionScanner(List<AcquisitionAOCommand> scannerCommands, int exposureTime,
        int interIlluminationTime, double positionV, double illum1StartV, double illum1EndV, double illum2StartV,
        double illum2EndV, int delay)
    {
        if (Illumin1Enable && Illumin2Enable)
        {
            var moveDist = illum1EndV - illum1StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum1StartV,
                moveDist / (exposureTime / 2)));
            // Holds at illumination 1's end while its DO stays asserted for laserDelay beyond the
            // half exposure.
            if (delay > 0)
            {
                scannerCommands.Add(new AcquisitionAOCommand(delay, illum1EndV, 0.0));
            }

            // Crosses from illumination 1's end to illumination 2's start during the gap.
            moveDist = illum2StartV - illum1EndV;
            scannerCommands.Add(new AcquisitionAOCommand(interIlluminationTime, illum1EndV,
                moveDist / interIlluminationTime));

            moveDist = illum2EndV - illum2StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum2StartV,
                moveDist / (exposureTime / 2)));
            // Final hold of a tick plus the laser delay at illumination 2's end.
            scannerCommands.Add(new AcquisitionAOCommand(TickDuration + delay, illum2EndV, 0.0));

            return illum2EndV;
        }

        if (Illumin1Enable && !Illumin2Enable)
        {
            var moveDist = illum1EndV - illum1StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum1StartV, moveDist / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(TickDuration + delay, illum1EndV, 0.0));

            return illum1EndV;
        }

        if (!Illumin1Enable && Illumin2Enable)
        {
            var moveDist = illum2EndV - illum2StartV;
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum2StartV, moveDist / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(TickDuration + delay, illum2EndV, 0.0));

            return illum2EndV;
        }

        // Neither illumination enabled: stay at the stored voltage for the full span.
        scannerCommands.Add(new AcquisitionAOCommand(exposureTime + TickDuration + delay, positionV, 0.0));

        return positionV;
    }

    /// <summary>
    /// Preparation program of 300000 microseconds: the shutter DO is high throughout, the scanners
    /// ramp from their stored positions to the region start during waitTime and hold during
    /// offTime, camera 2 asserts only in offTime, and the frame trigger is high until the last
    /// tick. Stored positions are updated so CalculatePhotomanipulateCommand sweeps from where this
    /// parks.
    /// </summary>
    public AcquisitionCommands CalculatePhotomanStartCommand(AcquisitionControllerComponentSettings settings)
    {
        var scaleFactor = settings.PhotomanScannerFactor * (DetectionMagnification / PhotomanReferenceMagnification);

        var waitTime = 270000;
        var offTime = 30000;

        var scanWidth = 0.0;
        var scanHeight = 0.0;
        // A rectangle becomes a line of length PhotomanWidth * scaleFactor rotated by
        // PhotomanRotation degrees: the sine share goes to scanner 1 and the cosine share to
        // scanner 2, so 0 degrees puts all of it on scanner 2 and 90 degrees on scanner 1. Other
        // region types leave both at zero and park the scanners on their offsets.
        if (PhotomanRegionType == RegionType.Rectangle)
        {
            scanWidth = PhotomanWidth * scaleFactor * Math.Sin(PhotomanRotation * Math.PI / 180.0);
            scanHeight = PhotomanWidth * scaleFactor * Math.Cos(PhotomanRotation * Math.PI / 180.0);
        }

        // create scanner program commands
        var acqCommands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        var shutterCommands = new List<AcquisitionDOCommand>();
        shutterCommands.Add(new AcquisitionDOCommand(waitTime + offTime, true));
        acqCommands.AddDOCommands((byte)settings.PhotomanShutterDO, shutterCommands);

        // AO1 command
        var scannerCommands1 = new List<AcquisitionAOCommand>();
        // Half the span before the offset, the same start CalculatePhotomanipulateCommand sweeps
        // from.
        var startx = PhotomanScanner1Offset - (scanWidth / 2.0);
        var moveDist = startx - Scanner1PositionV;
        scannerCommands1.Add(new AcquisitionAOCommand(waitTime, Scanner1PositionV, moveDist / waitTime));
        Scanner1PositionV = startx;
        scannerCommands1.Add(new AcquisitionAOCommand(offTime, startx, 0.0));
        acqCommands.AddAOCommands((byte)settings.Scanner1AO, scannerCommands1);

        // AO2 command
        var scannerCommands2 = new List<AcquisitionAOCommand>();
        var starty = PhotomanScanner2Offset - (scanHeight / 2.0);
        moveDist = starty - Scanner2PositionV;
        scannerCommands2.Add(new AcquisitionAOCommand(waitTime, Scanner2PositionV, moveDist / waitTime));
        Scanner2PositionV = starty;
        scannerCommands2.Add(new AcquisitionAOCommand(offTime, starty, 0.0));
        acqCommands.AddAOCommands((byte)settings.Scanner2AO, scannerCommands2);

        // AO3 command
        var scannerCommands3 = new List<AcquisitionAOCommand>();
        moveDist = PhotomanScanner3Offset - Scanner3PositionV;
        scannerCommands3.Add(new AcquisitionAOCommand(waitTime, Scanner3PositionV, moveDist / waitTime));
        Scanner3PositionV = PhotomanScanner3Offset;
        scannerCommands3.Add(new AcquisitionAOCommand(offTime, PhotomanScanner3Offset, 0.0));
        acqCommands.AddAOCommands((byte)settings.Scanner3AO, scannerCommands3);

        // AO4 command
        var scannerCommands4 = new List<AcquisitionAOCommand>();
        moveDist = PhotomanScanner4Offset - Scanner4PositionV;
        scannerCommands4.Add(new AcquisitionAOCommand(waitTime, Scanner4PositionV, moveDist / waitTime));
        Scanner4PositionV = PhotomanScanner4Offset;
        scannerCommands4.Add(new AcquisitionAOCommand(offTime, PhotomanScanner4Offset, 0.0));

        acqCommands.AddAOCommands((byte)settings.Scanner4AO, scannerCommands4);

        // DO & AO command(s)

        // camera 2 trigger
        var cameraCommands2 = new List<AcquisitionDOCommand>();
        cameraCommands2.Add(new AcquisitionDOCommand(waitTime, false));
        // Camera 2 stays low while the scanners travel and asserts only once they hold still.
        cameraCommands2.Add(new AcquisitionDOCommand(offTime, true));
        acqCommands.AddDOCommands((byte)settings.Camera2DOChannel, cameraCommands2);

        // frame trigger
        var frameCommands = new List<AcquisitionDOCommand>();
        // High until one tick before the end, making the frame channel 300000 long like the
        // others.
        frameCommands.Add(new AcquisitionDOCommand(waitTime + offTime - TickDuration, true));
        frameCommands.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.FrameDOChannel, frameCommands);

        return acqCommands;
    }

    /// <summary>
    /// One photomanipulation cycle: scanners 1 and 2 sweep from start to end during the exposure
    /// and return during offTime, with light enabled only during the exposure. PhotomanExposureTime
    /// 20 gives 20000 + 10000 = 30000 microseconds per channel. Stored positions are set back to
    /// the start voltages, so repeated calls chain cycle after cycle.
    /// </summary>
    public AcquisitionCommands CalculatePhotomanipulateCommand(AcquisitionControllerComponentSettings settings)
    {
        var scaleFactor = settings.PhotomanScannerFactor * (DetectionMagnification / PhotomanReferenceMagnification);

        var exposureTime = PhotomanExposureTime * 1000; //[us]

        var offTime = 10000;

        var scanWidth = 0.0;
        var scanHeight = 0.0;
        if (PhotomanRegionType == RegionType.Rectangle)
        {
            scanWidth = PhotomanWidth * scaleFactor * Math.Sin(PhotomanRotation * Math.PI / 180.0);
            scanHeight = PhotomanWidth * scaleFactor * Math.Cos(PhotomanRotation * Math.PI / 180.0);
        }

        // create scanner program commands
        var acqCommands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        var shutterCommands = new List<AcquisitionDOCommand>();
        // The shutter stays open through both the exposure and the return.
        shutterCommands.Add(new AcquisitionDOCommand(exposureTime, true));
        shutterCommands.Add(new AcquisitionDOCommand(offTime, true));
        acqCommands.AddDOCommands((byte)settings.PhotomanShutterDO, shutterCommands);

        // AO1 command
        var scannerCommands1 = new List<AcquisitionAOCommand>();
        var startx = PhotomanScanner1Offset - (scanWidth / 2.0);
        var endx = PhotomanScanner1Offset + (scanWidth / 2.0);
        var xdist = endx - startx;
        // Forward slope xdist / exposureTime, return slope -xdist / (offTime - tick), then one
        // tick held at the start, giving exposureTime + offTime in total.
        scannerCommands1.Add(new AcquisitionAOCommand(exposureTime, startx, xdist / exposureTime));
        scannerCommands1.Add(new AcquisitionAOCommand(offTime - TickDuration, endx, -xdist / (offTime - TickDuration)));
        scannerCommands1.Add(new AcquisitionAOCommand(TickDuration, startx, 0.0));
        Scanner1PositionV = startx;
        acqCommands.AddAOCommands((byte)settings.Scanner1AO, scannerCommands1);

        // AO2 command
        var scannerCommands2 = new List<AcquisitionAOCommand>();
        var starty = PhotomanScanner2Offset - (scanHeight / 2.0);
        var endy = PhotomanScanner2Offset + (scanHeight / 2.0);
        var ydist = endy - starty;
        scannerCommands2.Add(new AcquisitionAOCommand(exposureTime, starty, ydist / exposureTime));
        scannerCommands2.Add(new AcquisitionAOCommand(offTime - TickDuration, endy, -ydist / (offTime - TickDuration)));
        scannerCommands2.Add(new AcquisitionAOCommand(TickDuration, starty, 0.0));
        Scanner2PositionV = starty;
        acqCommands.AddAOCommands((byte)settings.Scanner2AO, scannerCommands2);

        // AO3 command
        var scannerCommands3 = new List<AcquisitionAOCommand>();
        // Scanners 3 and 4 simply hold their offsets for the whole cycle.
        scannerCommands3.Add(new AcquisitionAOCommand(exposureTime + offTime, PhotomanScanner3Offset, 0.0));
        Scanner3PositionV = PhotomanScanner3Offset;
        acqCommands.AddAOCommands((byte)settings.Scanner3AO, scannerCommands3);

        // AO4 command
        var scannerCommands4 = new List<AcquisitionAOCommand>();
        scannerCommands4.Add(new AcquisitionAOCommand(exposureTime + offTime, PhotomanScanner4Offset, 0.0));
        Scanner4PositionV = PhotomanScanner4Offset;
        acqCommands.AddAOCommands((byte)settings.Scanner4AO, scannerCommands4);

        // The internal path drives each configured illumination DO/AO pair; the external path uses
        // its own DO and converts the percentage through the calibration table.
        if (PhotomanInternal)
        {
            // internal (laser) switch on & AO command(s)
            foreach (var pair in PhotomanIntensities)
            {
                if (!settings.IlluminDOChannels.ContainsKey(pair.Key) ||
                    !settings.IlluminAOChannels.ContainsKey(pair.Key)) continue;
                var illuminDO = settings.IlluminDOChannels[pair.Key];
                var illuminAO = settings.IlluminAOChannels[pair.Key];

                var channelCommands = new List<AcquisitionDOCommand>();
                // A zero intensity keeps this channel's DO low while its AO still runs.
                var assert = pair.Value != 0.0;
                channelCommands.Add(new AcquisitionDOCommand(exposureTime, assert));
                channelCommands.Add(new AcquisitionDOCommand(offTime, false));
                acqCommands.AddDOCommands((byte)illuminDO, channelCommands);

                var sidechannelCommands = new List<AcquisitionAOCommand>();
                var illumVoltage = pair.Value / 100.0 * settings.IlluminAOMaxVoltage;
                sidechannelCommands.Add(new AcquisitionAOCommand(exposureTime, illumVoltage, 0.0));
                sidechannelCommands.Add(new AcquisitionAOCommand(offTime, 0.0, 0.0));
                acqCommands.AddAOCommands((byte)illuminAO, sidechannelCommands);
            }
        }
        else
        {
            // external switch on & AO command
            var externalCommands = new List<AcquisitionDOCommand>();
            externalCommands.Add(new AcquisitionDOCommand(exposureTime, true));
            externalCommands.Add(new AcquisitionDOCommand(offTime, false));
            acqCommands.AddDOCommands((byte)settings.PhotomanExternalDO, externalCommands);

            var sidechannelCommands = new List<AcquisitionAOCommand>();
            var idxLowerBound = 0;
            var idxUpperBound = 0;
            // The lower index ends at the last entry at or below the target seen before the break,
            // and the upper index at the first entry at or above it. With percentages [0, 50,
            // 100], voltages [0, 2, 5] and target 75, the indices end at 1 and 2; a target of 50
            // leaves both at 1.
            for (int i = 0; i < settings.PhotomanExternalPercentage.Count; i++)
            {
                if (settings.PhotomanExternalPercentage[i] <= PhotomanIntensityExternal)
                {
                    idxLowerBound = i;
                    idxUpperBound = i;
                }

                if (settings.PhotomanExternalPercentage[i] >= PhotomanIntensityExternal)
                {
                    idxUpperBound = i;
                    break;
                }
            }

            double illumVoltage;
            // Equal indices occur on an exact match or when the target lies outside that example
            // table: below the first entry both stay 0, above the last both end on the last, so
            // the voltage is clamped to the table end.
            if (idxLowerBound == idxUpperBound)
            {
                illumVoltage = settings.PhotomanExternalVoltage[idxLowerBound];
            }
            else
            {
                // Linear interpolation between the two entries: (75 - 50) / (100 - 50) * (5 - 2) +
                // 2 = 3.5.
                illumVoltage = ((PhotomanIntensityExternal - settings.PhotomanExternalPercentage[idxLowerBound]) /
                                (settings.PhotomanExternalPercentage[idxUpperBound] -
                                 settings.PhotomanExternalPercentage[idxLowerBound])
                               ) * (settings.PhotomanExternalVoltage[idxUpperBound] -
                                    settings.PhotomanExternalVoltage[idxLowerBound]
                                   ) + settings.PhotomanExternalVoltage[idxLowerBound];
            }

            sidechannelCommands.Add(new AcquisitionAOCommand(exposureTime, illumVoltage, 0.0));
            sidechannelCommands.Add(new AcquisitionAOCommand(offTime, 0.0, 0.0));
            acqCommands.AddAOCommands((byte)settings.PhotomanExternalAO, sidechannelCommands);
        }

        // camera 2 trigger
        var cameraCommands2 = new List<AcquisitionDOCommand>();
        cameraCommands2.Add(new AcquisitionDOCommand(exposureTime, true));
        // Camera 2 stays asserted through the exposure and the return.
        cameraCommands2.Add(new AcquisitionDOCommand(offTime, true));
        acqCommands.AddDOCommands((byte)settings.Camera2DOChannel, cameraCommands2);

        // frame trigger
        var frameCommands = new List<AcquisitionDOCommand>();
        frameCommands.Add(new AcquisitionDOCommand(exposureTime + offTime - TickDuration, true));
        frameCommands.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.FrameDOChannel, frameCommands);

        return acqCommands;
    }

    /// <summary>
    /// Closing program of 50000 microseconds: the shutter DO is low, each scanner ramps linearly
    /// from its stored position to 0 V and the stored positions are reset to 0, camera 2 stays low,
    /// and the frame trigger is high until the last tick. A following readout therefore ramps from
    /// 0 V.
    /// </summary>
    public AcquisitionCommands CalculatePhotomanStopCommand(AcquisitionControllerComponentSettings settings)
    {
        // 5 * 10000 = 50000 microseconds, the single span every channel in this program covers.
        var postTime = 5 * 10000;

        // create scanner program commands
        var acqCommands = new AcquisitionCommands(TickDuration, MaxCommandDuration);

        var shutterCommands = new List<AcquisitionDOCommand>();
        shutterCommands.Add(new AcquisitionDOCommand(postTime, false));
        acqCommands.AddDOCommands((byte)settings.PhotomanShutterDO, shutterCommands);

        // AO1 command
        var scannerCommands1 = new List<AcquisitionAOCommand>();
        var xdist = 0.0 - Scanner1PositionV;
        scannerCommands1.Add(new AcquisitionAOCommand(postTime, Scanner1PositionV, xdist / postTime));
        Scanner1PositionV = 0.0;
        acqCommands.AddAOCommands((byte)settings.Scanner1AO, scannerCommands1);

        // AO2 command
        var scannerCommands2 = new List<AcquisitionAOCommand>();
        var ydist = 0.0 - Scanner2PositionV;
        scannerCommands2.Add(new AcquisitionAOCommand(postTime, Scanner2PositionV, ydist / postTime));
        Scanner2PositionV = 0.0;
        acqCommands.AddAOCommands((byte)settings.Scanner2AO, scannerCommands2);

        // AO3 command
        var scannerCommands3 = new List<AcquisitionAOCommand>();
        var zdist = 0.0 - Scanner3PositionV;
        scannerCommands3.Add(new AcquisitionAOCommand(postTime, Scanner3PositionV, zdist / postTime));
        Scanner3PositionV = 0.0;
        acqCommands.AddAOCommands((byte)settings.Scanner3AO, scannerCommands3);

        // AO4 command
        var scannerCommands4 = new List<AcquisitionAOCommand>();
        var ddist = 0.0 - Scanner4PositionV;
        scannerCommands4.Add(new AcquisitionAOCommand(postTime, Scanner4PositionV, ddist / postTime));
        Scanner4PositionV = 0.0;
        acqCommands.AddAOCommands((byte)settings.Scanner4AO, scannerCommands4);

        // DO & AO command(s)

        // camera 2 trigger
        var cameraCommands2 = new List<AcquisitionDOCommand>();
        cameraCommands2.Add(new AcquisitionDOCommand(postTime, false));
        acqCommands.AddDOCommands((byte)settings.Camera2DOChannel, cameraCommands2);

        // frame trigger
        var frameCommands = new List<AcquisitionDOCommand>();
        // High until one tick before the end, then low, so the frame channel also spans postTime.
        frameCommands.Add(new AcquisitionDOCommand(postTime - TickDuration, true));
        frameCommands.Add(new AcquisitionDOCommand(TickDuration, false));
        acqCommands.AddDOCommands((byte)settings.FrameDOChannel, frameCommands);

        return acqCommands;
    }
}
