using IxraLix.App;

namespace IxraLix.Tests;

public class ServiceIpcBridgeTests
{
    [Fact]
    public async Task ServerAnswersEachCommandAndStopsOnShutdown()
    {
        string pipe = "ixralix_test_" + Guid.NewGuid().ToString("N");
        int reloads = 0;
        var shutdown = new TaskCompletionSource();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var loop = ServiceIpcBridge.RunServerLoopAsync(() => "123 456 789 | Listening: 6565 (Port)", () => reloads++, () => shutdown.TrySetResult(), cts.Token, pipe);

        Assert.Equal("PONG", await ServiceIpcBridge.SendCommandAsync("PING", 5000, pipe)); // the server is up (a cold start can pass 500 ms)
        Assert.True(await ServiceIpcBridge.IsSessionHostActiveAsync(pipe));
        Assert.Equal("123 456 789 | Listening: 6565 (Port)", await ServiceIpcBridge.SendCommandAsync("status", 2000, pipe));
        Assert.True(await ServiceIpcBridge.NotifyReloadSettingsAsync(pipe));
        Assert.Equal(1, reloads);
        Assert.Equal("ERR:UNKNOWN", await ServiceIpcBridge.SendCommandAsync("REBOOT", 2000, pipe));

        Assert.Equal("OK:STOPPING", await ServiceIpcBridge.SendCommandAsync("SHUTDOWN", 2000, pipe));
        await shutdown.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await loop.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(await ServiceIpcBridge.IsSessionHostActiveAsync(pipe));
    }
}
