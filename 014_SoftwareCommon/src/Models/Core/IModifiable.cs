namespace SoftwareCommon.Models.Core;

/// <summary>
/// An object whose ModifiedVersion moves on with every change, so a reader tells a change by
/// comparing it with the version it saw last.
/// </summary>
public interface IModifiable
{
    int ModifiedVersion { get; }
}
