using System.Diagnostics.CodeAnalysis;
using System.Linq;

using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    /// <summary>
    /// Response to a position alignment get request from a client.
    /// </summary>
    internal record PositionAlignmentGetResponse : BaseResponse
    {
        #region Constructors
        /// <summary>
        /// Create an instance and set all required information.
        /// </summary>
        /// <param name="errorMessage">Optional error message; if not given, no errors have ocurred.</param>
        [SetsRequiredMembers]
        public PositionAlignmentGetResponse(string? errorMessage = null) : base(errorMessage)
        {
            // SetsRequiredMembers relies on these assignments. They give error responses fixed
            // defaults, and object initializers on success overwrite them.
            this.Name = null;
            this.TranslationZ = 0;
            this.Enable = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Nullable because error responses carry no name.
        /// </summary>
        public required string? Name { get; init; }
        public required double TranslationZ { get; init; }
        public required bool Enable { get; init; }
        #endregion
    }
}
