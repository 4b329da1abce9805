using System.Collections.Concurrent;
using alvatix;
using alvatix.Audit;
using alvatix.Ipc;
using Xunit;

namespace alvatix.Tests;

public class CoreIpcTests
{
    [Fact]
    public void SecondCoreOwnerIsRefusedUntilTheFirstLetsGo()
    {
        // The lock lives at DataDir\core.lock; another process holding it is another core owner.
        var path = AppPaths.File("core.lock");
        ServicePresence.ReleaseCore();

        using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.False(ServicePresence.TryAcquireCore());

        Assert.True(ServicePresence.TryAcquireCore());
        try
        {
            Assert.ThrowsAny<IOException>(() =>
                new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        finally
        {
            ServicePresence.ReleaseCore();
        }

        using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
    }

    [Fact]
    public async Task WindowCommandAndAuditQueryReachTheCoreOverThePipe()
    {
        var pipe = "AlvaTixTest_" + Guid.NewGuid().ToString("N")[..12];
        using var server = new CoreIpcServer(pipe);
        var received = new BlockingCollection<string>();
        server.CommandReceived += received.Add;
        server.Start();

        using var client = new CoreIpcClient(pipe);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ConnectionChanged += up => { if (up) connected.TrySetResult(); };
        client.Start();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // An unknown command is refused; the window's veri-eşitle command reaches the core.
        Assert.True(client.SendCommand("durdur"));
        Assert.True(client.SendCommand("veriEsitle:FIRMA_01"));
        Assert.True(received.TryTake(out var command, TimeSpan.FromSeconds(10)));
        Assert.Equal("veriEsitle:FIRMA_01", command);
        // So does its sign-in / menu refresh, for the core to send its auth frames.
        Assert.True(client.SendCommand("lisansDogrula"));
        Assert.True(received.TryTake(out command, TimeSpan.FromSeconds(10)));
        Assert.Equal("lisansDogrula", command);

        // The audit query is answered by the core (audit log not started here: empty list and its status).
        var (records, status) = await client.QueryAuditAsync(new AuditQuery(), TimeSpan.FromSeconds(10));
        Assert.Empty(records);
        Assert.Equal(AuditLog.Status, status);
    }
}
