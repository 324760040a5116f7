using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.MemoryManager;

/// <summary>
/// The memory budget (bytes) of the image caches: at most maxCacheSize, at least minCacheSize,
/// and cleanupTarget left once a cleanup has run.
/// </summary>
public class MemoryManager : IDisposable
{
    public MemoryManager(ILogManager logManager, long maxCacheSize, long minCacheSize, long cleanupTarget)
    {
        LogManager = logManager;
        MaxCacheSize = maxCacheSize;
        MinCacheSize = minCacheSize;
        CleanupTarget = cleanupTarget;
    }

    public ILogManager LogManager { get; }

    public long MaxCacheSize { get; }

    public long MinCacheSize { get; }

    public long CleanupTarget { get; }

    public void Dispose()
    {
    }
}
