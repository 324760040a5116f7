/*
 * Hosts the JSON command server as a component and wires it to the other components' executors.
 * Initialize loads the settings. LoadDependencies collects the command executors from the
 * component list, gives that map and the configured controller to the system executor, and builds
 * the server over the map. Start then launches the server thread. The calls must run in that
 * order, because LoadDependencies reads the settings and Start uses the server built there.
 */
using System.Collections.Immutable;

using JsonCommandServer.Models.Settings;
using JsonCommandServer.Services;

using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;

using TimeLapseController;

namespace JsonCommandServer;

public class JsonCommandServerComponent : BaseComponent, ICommandExecutorOwner
{
    public ICommandExecutor CommandExecutor => _systemCommandExecutor;
    public Services.JsonCommandServer Server { get; private set; }

    private const string SystemExecutorName = "System";

    /// <summary>
    /// Exposed as this component's CommandExecutor, so the server can reach system commands through
    /// it; it is also given the full executor map.
    /// </summary>
    private readonly SystemCommandExecutor _systemCommandExecutor = new ();

    private IImmutableDictionary<string, ICommandExecutor> _commandExecutors;

    private JsonCommandServerComponentSettings _settings;

    public override string Initialize(string name, string label, MicroscopeAppServices services)
    {
        var error = base.Initialize(name, label, services);
        if (error != null)
        {
            return error;
        }

        error = services.SettingsManager.LoadComponentSettings(name, out _settings);
        if (error != null)
        {
            return $"Settings are not valid. {error}";
        }

        return null;
    }

    public override string LoadDependencies(IImmutableList<IComponent> components)
    {
        var error = base.LoadDependencies(components);
        if (error != null)
        {
            return error;
        }

        _commandExecutors = GetExecutorsFromComponents(components);

        // This is null when no component has the configured name or when the match is not a
        // TimeLapseControllerComponent.
        var timeLapseController =
            components.FirstOrDefault(c => c.Name == _settings.TimeLapseControllerName) as TimeLapseControllerComponent;

        _systemCommandExecutor.CommandExecutors = _commandExecutors;
        _systemCommandExecutor.TimeLapseControllerComponent = timeLapseController;

        Server = new Services.JsonCommandServer(_commandExecutors);

        return null;
    }

    public override string Start()
    {
        var error = base.Start();
        if (error != null)
        {
            return error;
        }

        Server.Start();

        return null;
    }

    public override void Dispose()
    {
        base.Dispose();
        // The null-conditional is needed because the server exists only after LoadDependencies has
        // run.
        Server?.Dispose();
    }

    /// <summary>
    /// Keys each executor by its owning component's name. If this component is in the list, its own
    /// executor is keyed "System" instead, so clients address system commands under that name. The
    /// builder's Add throws if two owners share a name.
    /// </summary>
    private IImmutableDictionary<string, ICommandExecutor> GetExecutorsFromComponents(IImmutableList<IComponent> components)
    {
        var dictionaryBuilder = ImmutableDictionary.CreateBuilder<string, ICommandExecutor>();

        foreach (var component in components)
        {
            if (component is not ICommandExecutorOwner commandExecutorOwner)
            {
                continue;
            }

            var name = component.Name;
            if (commandExecutorOwner.CommandExecutor == _systemCommandExecutor)
            {
                name = SystemExecutorName;
            }

            dictionaryBuilder.Add(name, commandExecutorOwner.CommandExecutor);
        }

        return dictionaryBuilder.ToImmutable();
    }
}
