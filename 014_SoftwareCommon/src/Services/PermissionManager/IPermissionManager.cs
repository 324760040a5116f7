using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Named permissions; ModifiedVersion moves on with every SetPermission.
/// </summary>
public interface IPermissionManager : IModifiable
{
    /// <summary>
    /// The application runs in service mode.
    /// </summary>
    bool IsService { get; }

    bool HasPermission(string permission);

    void SetPermission(string permission, bool value);
}
