/*
 * Component base that stores the name, label and shared services passed to Initialize and gives
 * the other lifecycle hooks no-op defaults for subclasses to override. Each string-returning hook
 * keeps the same rule: null means success and any other value is an error message. GetUI yields an
 * empty bundle, and Services stays unset until Initialize runs, so subclasses should call the base
 * version first.
 */
using System.Collections.Immutable;
using System.Windows.Controls;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Serializers.Settings.UserSettings;
using SoftwareCommon.Utilities;

namespace MicroscopeCommon.Services.Components
{
    public abstract class BaseComponent : ModifiableObject, IComponent
    {
        // Public properties
        public string Name { get; private set; }
        public string Label { get; private set; }

        // Protected properties
        protected MicroscopeAppServices Services { get; private set; }

        // Public methods
        public virtual string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            Name = name;
            Label = label;
            Services = services;

            return null;
        }

        public virtual string? LoadDependencies(IImmutableList<IComponent> components)
        {
            return null;
        }

        public virtual string? Start()
        {
            return null;
        }

        public virtual ComponentUIBundle GetUI()
        {
            return new ComponentUIBundle();
        }

        public virtual void Dispose()
        {
        }

        public virtual void UpdateUI() { }
    }
}
