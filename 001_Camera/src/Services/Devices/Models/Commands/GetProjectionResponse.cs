/*
 * Response for a projection request, carrying either an error message or the image width and
 * height in pixels.
 */
using MicroscopeCommon.Models.Commands;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Camera.Services.Devices.Models.Commands;

internal record GetProjectionResponse : BaseResponse
{
    /// <summary>
    /// Lets callers construct it without an initializer; the dimensions start at zero, and error
    /// responses keep them at zero.
    /// </summary>
    [SetsRequiredMembers]
    public GetProjectionResponse(string? errorMessage = null) : base(errorMessage)
    {
        Width = 0;
        Height = 0;
    }

    public required int Width { get; init; }

    public required int Height { get; init; }
}
