namespace ImageIO.Models;

/// <summary>
/// Display colour of a channel, also written to the OME metadata.
/// </summary>
public readonly record struct ImageColor(byte R, byte G, byte B);
