using System.Collections.Immutable;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Brings a settings directory up to date: the converters run in order of TargetVersion, each
/// only while the directory's version is unknown or older than its TargetVersion.
/// </summary>
public class SettingsConversionManager
{
    private readonly IImmutableList<ISettingsConverter> _converters;

    public SettingsConversionManager(IImmutableList<ISettingsConverter> converters)
    {
        _converters = converters.OrderBy(c => c.TargetVersion).ToImmutableList();
    }

    public bool NeedConversion(string settingsDirectory) => _converters.Any(c => IsOlder(c.GetVersion(settingsDirectory), c.TargetVersion));

    /// <summary>
    /// Stops at the first converter that fails and returns its error; null when all succeeded.
    /// </summary>
    public string? Convert(string settingsDirectory, ILogManager? logManager)
    {
        foreach (var converter in _converters)
        {
            // Each converter stamps its TargetVersion, which the next one reads.
            if (!IsOlder(converter.GetVersion(settingsDirectory), converter.TargetVersion)) continue;

            logManager?.Info($"Converting settings to version {converter.TargetVersion}.");
            var error = converter.Convert(settingsDirectory, logManager);
            if (error != null) return error;
        }

        return null;
    }

    private static bool IsOlder(Version? version, Version targetVersion) => version == null || version < targetVersion;
}
