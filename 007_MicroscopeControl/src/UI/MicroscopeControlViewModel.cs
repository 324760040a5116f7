using JsonCommandServer;
using MicroscopeCommon.Services;
using SoftwareCommon.UI.Core;

namespace MicroscopeControl.UI;

/// <summary>
/// The main window's own state: whether a client is connected to the JSON command server, and the
/// service mode.
/// </summary>
public class MicroscopeControlViewModel : BaseViewModel
{
    private readonly JsonCommandServerComponent? _jsonCommandServerComponent;
    private string _commandServerStatus = "";

    /// <summary>
    /// jsonCommandServerComponent is null when the microscope has no command server.
    /// </summary>
    public MicroscopeControlViewModel(JsonCommandServerComponent? jsonCommandServerComponent, MicroscopeAppServices services)
    {
        _jsonCommandServerComponent = jsonCommandServerComponent;
        IsService = services.PermissionManager.IsService;
        Update();
    }

    public bool IsService { get; }

    public string CommandServerStatus
    {
        get => _commandServerStatus;
        private set => SetProperty(ref _commandServerStatus, value);
    }

    /// <summary>
    /// Called every UI tick; raises PropertyChanged only on a change.
    /// </summary>
    public void Update()
    {
        CommandServerStatus = _jsonCommandServerComponent is null ? "Command server: none"
            : _jsonCommandServerComponent.Server?.Connected == true ? "Command server: client connected"
            : "Command server: waiting for a client";
    }
}
