using alvatix.Config;
using alvatix.Ipc;
using Xunit;

namespace alvatix.Tests;

/// <summary>Tests that use the core's pipe name share one collection so they never run at the same time.</summary>
[CollectionDefinition("core pipe", DisableParallelization = true)]
public class CorePipeCollection { }

[Collection("core pipe")]
public class ConfigVaultIpcTests
{
    [Fact]
    public void ServiceRefusal_ReachesTheCallerWithItsReason()
    {
        using var server = new CoreIpcServer("AlvaTixCore");
        server.Start();

        Assert.False(ConfigVaultIpc.RequestWrite("admin.cred", "x", out var error));
        Assert.Equal("'admin.cred' bu yolla yazılamaz.", error);
    }
}
