/*
 * Turns a component type into its short name by removing every occurrence of Component, so
 * StageComponent becomes Stage.
 */
using System;

namespace MicroscopeCommon.Services.Components
{
    public static class ComponentUtils
    {
        // Internal constants
        private const string ComponentTypeSuffix = "Component";

        // Public methods
        public static string GetComponentTypeName(Type componentType)
        {
            return componentType.Name.Replace(ComponentTypeSuffix, "");
        }
    }
}
