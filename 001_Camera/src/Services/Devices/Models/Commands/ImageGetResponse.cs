/*
 * Response for an image request, carrying the pixel width and height; the constructor sets both to
 * zero so error responses need no initializer.
 */
using MicroscopeCommon.Models.Commands;
using System.Diagnostics.CodeAnalysis;

namespace Camera.Services.Devices.Models.Commands;

internal record ImageGetResponse : BaseResponse
{
    [SetsRequiredMembers]
    public ImageGetResponse(string? errorMessage = null) : base(errorMessage)
    {
        Width = 0;
        Height = 0;
    }

    public required int Width { get; init; }

    public required int Height { get; init; }
}
