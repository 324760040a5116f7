/*
 * Tests PID regulation, the saved learned integrals, settings conversion and serial device
 * handling for the environment controller. NewPID uses fixed gains (kp 2, ki 0.1, kd 1, full flow
 * 10, set value 5) so each flow can be traced by hand. A PIDEIntegrals object is shared between a
 * PID and the settings manager that loads and saves it. CopySampleSettings gives each test its own
 * temporary copy of the shipped settings. GasRig connects the controller's serial ports to socat
 * pseudo-terminals and plays the CO2 sensor, the O2 sensor and the valve block on their other
 * ends.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using EnvironmentControl.Services.SettingsConverter;
using EnvironmentControl.Services.SettingsManager;
using EnvironmentControl.UI;
using SoftwareCommon.Services.SettingsConverter;

namespace MicroscopeControl.Tests;

public class EnvironmentControlTests
{
    /// <summary>
    /// A copy of the settings that ship with the program (013_EnvironmentControl/Settings).
    /// </summary>
    private static string CopySampleSettings([CallerFilePath] string sourceFile = "")
    {
        // CallerFilePath supplies this source file's path at compile time, so the settings are
        // found relative to the source tree and not the working directory.
        var source = Path.Combine(Path.GetDirectoryName(sourceFile)!, "../../../013_EnvironmentControl/Settings");
        // Each call gets a fresh temporary directory, so tests that edit the settings files do not
        // affect one another.
        var directory = Directory.CreateTempSubdirectory("envtests-").FullName;
        // Only top-level files are copied; subdirectories are not.
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        return directory;
    }

    private static PIDController NewPID(double integrationDelay, bool isReverse, PIDEIntegrals eIntegrals) =>
        new(kp: 2, ki: 0.1, kd: 1, flowFull: 10, integrationDelay, isReverse, setValue: 5, eIntegrals);

    [Fact]
    public void RegulatorGivesPIDFlowForKnownErrors()
    {
        var eIntegrals = new PIDEIntegrals();
        // A zero integration delay lets the integral count from the first reading.
        var pid = NewPID(0, false, eIntegrals);

        pid.Regulate(4, true); // E 1, integral 10 %s: 2 + 1 + 0
        Assert.Equal((3.0, 30.0), (pid.ControlValue!.Value, pid.FlowRelative!.Value));
        // The numbers fit a 10 s step per Regulate call. The integral goes 10 + 2 × 10 = 30, so I
        // = 0.1 × 30 = 3. The derivative is (2 − 1) / 10 = 0.1 and the proportional part is 2 × 2
        // = 4.
        pid.Regulate(3, true); // E 2, integral 30 %s, derivative 0.1 %/s: 4 + 3 + 0.1
        // The comparison uses 9 decimal places because 4 + 3 + 0.1 in doubles is not exactly 7.1.
        // FlowRelative is ControlValue over flowFull 10 in percent: 3 gives 30 and 7.1 gives 71.
        Assert.Equal(7.1, pid.ControlValue!.Value, 9);
        Assert.Equal(71, pid.FlowRelative!.Value, 9);
        pid.Regulate(9, true); // E -4, integral -10 %s, derivative -0.6 %/s: -8 - 1 - 0.6, no flow below zero
        // The integral falls by 4 × 10 to −10, and the derivative is (−4 − 2) / 10 = −0.6. The
        // negative control value leaves both flows at 0.
        Assert.Equal((-9.6, 0.0, 0.0), (Math.Round(pid.ControlValue!.Value, 9), pid.FlowAbsolute!.Value, pid.FlowRelative!.Value));
        // The running integral is written into the shared PIDEIntegrals, here under key 5, the set
        // value NewPID uses.
        Assert.Equal(-10, eIntegrals.EIntegrals[5]);

        // N2 lowers O2: an O2 reading above the set value is a positive error.
        var o2 = NewPID(0, true, new PIDEIntegrals());
        o2.Regulate(6, true);
        // With isReverse the error is reading minus set value, 6 − 5 = 1, not −1.
        Assert.Equal(1, o2.E);
        // No reading, no flow.
        o2.Regulate(null, true);
        // A null reading gives a null flow, not zero.
        Assert.Null(o2.FlowRelative);
    }

    [Fact]
    public void IntegralIsHeldDuringIntegrationDelayAndAfterLidOpens()
    {
        var pid = NewPID(20, false, new PIDEIntegrals());

        pid.Regulate(4, true);
        pid.Regulate(4, true);
        // The 20 s delay covers two 10 s steps, so after two calls the integral is still 0; the
        // third call adds 1 × 10.
        Assert.Equal((0.0, 0.0), (pid.IntegrationDelayRemaining!.Value, pid.EIntegral!.Value));
        pid.Regulate(4, true);
        Assert.Equal(10, pid.EIntegral);
        // With the second argument false the integral stays at 10 and the delay is set again,
        // leaving 10 after this call.
        pid.Regulate(4, false);
        Assert.Equal((10.0, 10.0), (pid.IntegrationDelayRemaining!.Value, pid.EIntegral!.Value));
    }

    [Fact]
    public void LearnedFlowIsKeptInEIntegralsFileUntilReset()
    {
        var directory = CopySampleSettings();
        var settingsManager = new FileEnvironmentSettingsManager(directory);
        Assert.Null(settingsManager.LoadEIntegrals("CO2", out var eIntegrals));
        // One step with error 1 puts 10 into the shared integrals before they are saved.
        NewPID(0, false, eIntegrals).Regulate(4, true);
        Assert.Null(settingsManager.SaveEIntegrals("CO2", eIntegrals));

        // Loading into a new object shows that the value went through the file.
        Assert.Null(settingsManager.LoadEIntegrals("CO2", out eIntegrals));
        var pid = NewPID(0, false, eIntegrals);
        Assert.Equal(10, pid.EIntegral);
        // The reset clears the shared dictionary itself, not only the PID's own state.
        pid.ResetLearnedFlow();
        Assert.Empty(eIntegrals.EIntegrals);
        pid.Regulate(5, true);
        // A reading equal to the set value gives error 0, so the cleared integral stays 0.
        Assert.Equal((0.0, 0.0), (pid.EIntegral!.Value, pid.I!.Value));
    }

    [Fact]
    public void OldSettingsAreConvertedWithDefaultRegExes()
    {
        var directory = CopySampleSettings();
        var file = Path.Combine(directory, "ApplicationSettings.json");
        var json = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        json.Remove("RegExCO2");
        json.Remove("RegExO2");
        json["Version"] = "2.1.0.0";
        File.WriteAllText(file, json.ToJsonString());
        var conversionManager = new SettingsConversionManager(ImmutableList.Create<ISettingsConverter>(new SettingsConverterV2_2_0_0()));

        Assert.True(conversionManager.NeedConversion(directory));
        Assert.Null(conversionManager.Convert(directory, null));

        Assert.False(conversionManager.NeedConversion(directory));
        Assert.Null(new FileEnvironmentSettingsManager(directory).LoadApplicationSettings(out var settings));
        // The converter fills in default patterns that capture the digits after "Z " and "% ", the
        // same forms GasRig's sensors send.
        Assert.Equal((@"Z (?<CO2Conc>[0-9]+)", @"% (?<O2Conc>[0-9\.]+)"), (settings.RegExCO2, settings.RegExO2));
        // The converter also updates the version in GasSettings.json, not only in
        // ApplicationSettings.json.
        Assert.Equal("2.2.0.0", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(directory, "GasSettings.json")))!["Version"]);
    }

    [Fact]
    public void ControllerPublishesDeviceReadingsAndRunsCalibrationFlows()
    {
        using var rig = new GasRig();

        // The sensors answer "Z 02500" (2500 / FactorCO2 1000 = 2.5 %) and "% 020.90" (FactorO2 1).
        Assert.True(rig.WaitFor(() => rig.Controller.ConcentrationCO2 is not null && rig.Controller.ConcentrationO2 is not null
                                      && rig.Controller.IsLidClosed is not null));
        // The valve block reply "CO2 2500 N2 100 LID 1" supplies the two flows and the closed lid.
        Assert.Equal((2.5, 20.9, 2500, 100), (rig.Controller.ConcentrationCO2!.Value, rig.Controller.ConcentrationO2!.Value,
            rig.Controller.FlowCO2!.Value, rig.Controller.FlowN2!.Value));
        Assert.True(rig.Controller.IsLidClosed);

        Assert.Null(rig.Controller.Calibrate(CalibrateActions.SetCO2Flow10));
        // The controller's commands only reach Input while WaitFor drains the device ends, so this
        // check has to run inside WaitFor.
        Assert.True(rig.WaitFor(() => rig.Input["COMGasValveBlock"].Contains("CO2 1000\r\n") && rig.Input["COMGasValveBlock"].Contains("N2 0\r\n")));
    }

    [Fact]
    public void CO2SensorIsZeroedOnlyBelowOnePercent()
    {
        using var rig = new GasRig();

        // A 1.5 % reading is above the 1 % limit, so calibration is refused.
        rig.Replies["COMCO2"] = "Z 01500\r\n";
        Assert.True(rig.WaitFor(() => rig.Controller.ConcentrationCO2 == 1.5));
        Assert.Equal("Sensor reading more than 1%, calibration cancelled.", rig.Controller.Calibrate(CalibrateActions.CO2Sensor));
        rig.Replies["COMCO2"] = "Z 00000\r\n";
        Assert.True(rig.WaitFor(() => rig.Controller.ConcentrationCO2 == 0));
        // Once the reading is 0 the calibration succeeds, and its command shows up on the CO2
        // port.
        Assert.Null(rig.Controller.Calibrate(CalibrateActions.CO2Sensor));
        Assert.True(rig.WaitFor(() => rig.Input["COMCO2"].Contains("G\r\n")));
    }

    /// <summary>
    /// The sample settings with each device's port on one end of a socat pseudo-terminal pair; the test
    /// plays the devices on the other ends.
    /// </summary>
    private sealed class GasRig : IDisposable
    {
        /// <summary>
        /// These socat processes are killed in Dispose.
        /// </summary>
        private readonly List<Process> _socats = new();
        private readonly Dictionary<string, SerialPort> _devices = new();
        /// <summary>
        /// What each device answers, and what it has received.
        /// </summary>
        public readonly Dictionary<string, string> Replies = new()
        {
            ["COMCO2"] = "Z 02500\r\n", ["COMO2"] = "% 020.90\r\n", ["COMGasValveBlock"] = "CO2 2500 N2 100 LID 1\r\n",
        };
        /// <summary>
        /// Collects everything the controller has written to each port so far.
        /// </summary>
        public readonly Dictionary<string, string> Input = new() { ["COMCO2"] = "", ["COMO2"] = "", ["COMGasValveBlock"] = "" };
        public EnvironmentController Controller = null!;

        public GasRig()
        {
            // If Start throws, using never calls Dispose, so the rig releases the processes and
            // ports it has already opened before rethrowing.
            try { Start(); }
            catch { Dispose(); throw; }
        }

        private void Start()
        {
            var directory = CopySampleSettings();
            var file = Path.Combine(directory, "ApplicationSettings.json");
            var json = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            foreach (var port in new[] { "COMCO2", "COMO2", "COMGasValveBlock" })
            {
                var link = Path.Combine(directory, port);
                // socat joins two pseudo-terminals: link is the controller's port and link-device
                // is the test's end. raw and echo=0 pass bytes through unchanged without echoing
                // them.
                _socats.Add(Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}-device"));
                // socat creates the links after it starts, so the rig waits for both to exist.
                Assert.True(WaitFor(() => File.Exists(link) && File.Exists(link + "-device")));
                _devices[port] = new SerialPort(link + "-device");
                _devices[port].Open();
                // Points the application settings at the link path in place of the port name.
                json[port] = link;
            }
            File.WriteAllText(file, json.ToJsonString());
            Assert.Null(new FileEnvironmentSettingsManager(directory).LoadApplicationSettings(out var settings));

            var pid = NewPID(0, false, new PIDEIntegrals());
            // One PID instance serves both controller arguments, so they share its state.
            Controller = new EnvironmentController(pid, pid);
            Assert.Null(Controller.Initialize(settings));
        }

        /// <summary>
        /// Plays the devices (each sends its reply every 0.1 s) until the condition holds; at most 10 s.
        /// </summary>
        public bool WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > 10) return false;
                foreach (var (port, device) in _devices)
                {
                    // ReadExisting drains only what is already buffered and does not wait for
                    // more.
                    Input[port] += device.ReadExisting();
                    // Each pass resends every reply, so the controller gets a fresh reading about
                    // every 100 ms.
                    device.Write(Replies[port]);
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Controller is still null if Start failed before creating it.
            Controller?.Dispose();
            foreach (var device in _devices.Values) device.Dispose();
            foreach (var socat in _socats)
            {
                // Waiting for exit makes sure each socat has ended before Dispose returns.
                socat.Kill();
                socat.WaitForExit();
            }
        }
    }
}
