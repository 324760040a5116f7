/*
 * Microscope settings listing its component names.
 */
using SoftwareCommon.Models.Settings;
using System.Collections.Immutable;

namespace MicroscopeCommon.Models.Settings;

public class MicroscopeSettings : ISettings
{
  public required IImmutableList<string> Components { get; init; }
}
