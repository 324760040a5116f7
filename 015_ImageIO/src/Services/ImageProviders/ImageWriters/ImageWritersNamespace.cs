// Imported by the camera device, which names no type from it: one type so the namespace exists for other assemblies.
namespace ImageIO.Services.ImageProviders.ImageWriters;

internal static class ImageWritersNamespace { }
