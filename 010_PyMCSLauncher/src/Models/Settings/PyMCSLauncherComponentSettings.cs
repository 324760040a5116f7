using System.Diagnostics.CodeAnalysis;
using MicroscopeCommon.Models.Settings;

namespace PyMCSLauncher.Models.Settings
{
    /// <summary>
    /// Settings for <see cref="PyMCSLauncherComponent"/>.
    /// </summary>
    public record PyMCSLauncherComponentSettings : BaseComponentSettings<PyMCSLauncherComponent>
    {
        /// <summary>
        /// Gets the path to the Python interpreter.
        /// </summary>
        public required string PythonInterpreter { get; init; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PyMCSLauncherComponentSettings"/> class.
        /// </summary>
        public PyMCSLauncherComponentSettings()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PyMCSLauncherComponentSettings"/> class.
        /// </summary>
        /// <param name="original">The instance to copy.</param>
        [SetsRequiredMembers]
        protected PyMCSLauncherComponentSettings(PyMCSLauncherComponentSettings original)
            : base(original)
        {
            // An explicit record copy constructor replaces the generated one, so every property
            // added to this record must be copied here or `with` expressions will leave it unset.
            PythonInterpreter = original.PythonInterpreter;
        }
    }
}
