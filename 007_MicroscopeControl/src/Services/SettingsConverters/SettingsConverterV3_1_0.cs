/*
 * Migrates a settings directory to version 3.1.0 by editing JSON files in place. It strips three
 * Jetraw keys from the camera component and names the time-lapse controller in the command server
 * component, in each device folder under Microscope. Each RegionSettings file under every User
 * folder is then replaced by a region converter's output. The version is stamped last, and the
 * method returns an error message, or null on success.
 */
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace MicroscopeControl.Services.SettingsConverters;

public class SettingsConverterV3_1_0 :ISettingsConverter
{

    public Version TargetVersion => new (3,1,0);
    public string? Convert(string settingsDirectory, ILogManager? logManager)
    {
        try
        {
            logManager?.Debug("Converting microscope folder");
            foreach (string dir in Directory.GetDirectories(Path.Combine(settingsDirectory,"Microscope")))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(dir)}");
                // CAM_Component - Jetraw
                string cameraComponentPath = Path.Combine(dir, "CAM_Component.json");
                var cameraComponent = Json.LoadFromJsonFile<JsonObject>(cameraComponentPath);
                // Remove leaves the object unchanged when a key is absent, so a file that was
                // already converted passes through without error.
                cameraComponent.Remove("JetrawEnable");
                cameraComponent.Remove("JetrawLiceseKey");
                cameraComponent.Remove("JetrawDevice");
                Json.SaveToJsonFile(cameraComponentPath,cameraComponent);

                // COMSERV_Component
                string commandServerPath = Path.Combine(dir, "COMSERV_Component.json");
                var commandServer = Json.LoadFromJsonFile<JsonObject>(commandServerPath);

                // The indexer adds the key or replaces any value already there.
                commandServer["TimeLapseControllerName"] = "TLAPSE";
                Json.SaveToJsonFile(commandServerPath, commandServer);
            }

            logManager?.Debug($"Converting region user settings");
            // User region files are converted once, after the microscope folders.
            foreach (string userDir in Directory.GetDirectories(Path.Combine(settingsDirectory, "User")))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(userDir)}");
                foreach (string file in Directory.GetFiles(userDir))
                {
                    
                    if (Path.GetFileName(file).EndsWith("RegionSettings.json"))
                    {
                        var data = File.ReadAllText(file);
                        string? convertedSettings = null;
                        // The converter takes the raw file text and hands back the rewritten text
                        // through the out parameter; a non-null return is an error message.
                        var error = new Photomanipulation.Services.SettingsConverters.RegionSettingsConverterV3_1_0().Convert(data, out convertedSettings, logManager);
                        if (error != null)
                        {
                            // Returning here skips the version stamp, while region files rewritten
                            // in earlier iterations stay changed.
                            return error;
                        }
                        File.WriteAllText(file, convertedSettings);
                    }
                    
                }
            }


            // Update Version
            SettingsConverterV2_2_0_0.UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing Microscope or User folder, ends the conversion with
            // its message and no version stamp; earlier writes are not undone.
            return ex.Message;
        }
        return null;
    }

    public Version? GetVersion(string settingsDirectory)
    {
        return SettingsConverterV2_2_0_0.GetApplicationVersion(settingsDirectory);

    }
}
