using System.Collections.Immutable;
using System.Text.Json;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.TaskOrchestrator;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Utilities;

namespace MicroscopeControl.Tests;

public class ScratchTmp
{
    record T(Guid Id, Func<CancellationToken, TaskResult> F) : ITask { public TaskResult Execute(CancellationToken ct) => F(ct); }
    static async IAsyncEnumerable<ITask> Stream(List<int> log, int fail)
    {
        for (int i = 0; i < 5; i++) { await Task.Delay(10); int j = i; yield return new T(Guid.NewGuid(), _ => { lock (log) log.Add(j); return j == fail ? new TaskResult(false, "bad") : new TaskResult(true, Data: j); }); }
    }

    [Fact]
    public void Scratch()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var log = new NLogManager(Path.Combine(dir, "logs"));
        log.Info("hello {0} {x}"); log.Error("err", new Exception("boom"));
        var mm = new MemoryManager(log, 100, 0, 50);
        var orch = new TaskOrchestrator(mm);
        var services = new AppServices(new PathManager("X", new Version(1,2,3,4)), null!, null!, log, new SimplePermissionManager(false), mm, orch);
        var ok = new List<int>();
        using (var r = new TaskRunner("saver", Stream(ok, -1), services, TaskPriority.High)) { r.Start(); Assert.True(r.WaitForCompletion(-1, default)); Assert.Null(r.Error); }
        Assert.Equal([0,1,2,3,4], ok);
        var bad = new List<int>();
        using (var r = new TaskRunner("saver", Stream(bad, 2), services, TaskPriority.High)) { r.Start(); Assert.True(r.WaitForCompletion(-1, default)); Assert.Equal("saver failed: bad", r.Error); }
        Assert.Equal([0,1,2], bad);
        var t = new T(Guid.NewGuid(), _ => new TaskResult(true, Data: new byte[]{1}));
        orch.AddPendingTask(t, "x", TaskPriority.High);
        var res = orch.WaitForTask(t.Id, -1, default); orch.ReleaseTask(t.Id, "x");
        Assert.True(res.IsSuccessful);
        var slow = new T(Guid.NewGuid(), ct => { ct.WaitHandle.WaitOne(); ct.ThrowIfCancellationRequested(); return new TaskResult(true); });
        orch.AddPendingTask(slow, "s", TaskPriority.Low);
        var cts = new CancellationTokenSource(50);
        Assert.True(orch.WaitForTask(slow.Id, -1, cts.Token).IsCancelled);
        orch.ReleaseTask(slow.Id, "s");
        Assert.Equal(7.5, Number.ParseDoubleArithmetic(" (1+2)*5/2 "));
        Assert.Equal(-3, Number.ParseIntArithmetic("-(1+2)"));
        Assert.Null(Number.ValidateArithmetic("100/4", "%", 1, 1, 100, true));
        Assert.NotNull(Number.ValidateArithmetic("100/3", "%", 1, 1, 100));
        Assert.Null(Number.ValidateArithmetic("100/3", "%", 1, 1, 100, true));
        Assert.Equal("Value must be between 1 and 100 %.", Number.ValidateArithmetic("200", "%", 1, 1, 100));
        Assert.Equal("Value must be an integer.", Number.Validate("1.5", "", 0, dMin: 1, dMax: 10));
        Assert.Null(Number.Validate("5", "", 0, dMin: 1, dMax: 10));
        Assert.NotNull(Number.ValidateArithmetic("1+", "", 0));
        Assert.Equal("[1,2,3]", JsonSerializer.Serialize(new Vector3D(1,2,3)));
        Assert.Equal(new Vector3D(1,2,3), Json.LoadFromJsonString<Vector3D?>("[1,2,3]"));
        Assert.Equal("[1,null,3]", JsonSerializer.Serialize((Vector3ND)(1, null, 3)));
        Assert.Contains("\"A\"", JsonSerializer.Serialize(ImmutableList.Create(new Quad2D(1,2,3,4,5,6))));
        Assert.False(SignatureChecker.IsFileSignedAndTrusted("/bin/ls"));
        Assert.False(Validation.IsValidFileName("a:b"));
        orch.Dispose();
        Thread.Sleep(500);
        var logs = string.Join("\n", Directory.GetFiles(Path.Combine(dir, "logs")).Select(File.ReadAllText));
        Console.WriteLine(logs);
        Assert.Contains("hello {0} {x}", logs); Assert.Contains("boom", logs);
        Console.WriteLine(new PathManager("Cyvonex MCS", new Version(3,1,1,0)).AppSettingsDirectory);
    }
}
