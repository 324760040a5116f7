namespace ImageViewer.Models.Core;

/// <summary>
/// What an image display shows.
/// </summary>
public enum DisplayModes
{
    Image
}
