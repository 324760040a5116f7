using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;

using IlluminationModule.Models;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    /// <summary>
    /// Response to a base offsets get request from a client.
    /// </summary>
    internal record OffsetsBaseGetResponse : BaseResponse
    {
        /// <summary>
        /// List of base offsets
        /// </summary>
        public required IImmutableList<BaseOffsets> OffsetsBase { get; init; }
    }
}
