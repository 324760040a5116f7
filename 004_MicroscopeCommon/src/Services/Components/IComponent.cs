/*
 * Contract for a microscope component: set up through Initialize with a name, label and services,
 * linked to other components through LoadDependencies, started with Start, and able to return and
 * refresh its UI bundle; each setup step returns a string.
 */
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Models.Core;
using System.Collections.Immutable;

namespace MicroscopeCommon.Services.Components;

public interface IComponent : IDisposable, IAdvancedModifiable
{
  string Name { get; }

  string Label { get; }

  string Initialize(string name, string label, MicroscopeAppServices services);

  string LoadDependencies(IImmutableList<IComponent> components);

  string Start();

  ComponentUIBundle GetUI();

  void UpdateUI();
}
