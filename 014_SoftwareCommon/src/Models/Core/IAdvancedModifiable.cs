namespace SoftwareCommon.Models.Core;

/// <summary>
/// Base of components and devices. Edition view models ask it which properties may not be edited.
/// </summary>
public interface IAdvancedModifiable : IModifiable
{
    bool IsPropertyFrozen(string propertyName);
}
