using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.MemoryManager;

/// <summary>
/// The memory budget (bytes) of the image caches: at most maxCacheSize, at least minCacheSize,
/// and cleanupTarget left once a cleanup has run. Nothing in the tree reads the budget yet.
/// </summary>
public class MemoryManager : IDisposable
{
    public MemoryManager(ILogManager logManager, long maxCacheSize, long minCacheSize, long cleanupTarget)
    {
    }

    public void Dispose()
    {
    }
}
