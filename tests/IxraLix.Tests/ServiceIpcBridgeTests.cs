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

        // Off Windows a pipe is a Unix socket shared by the server's instances: a command sent the moment the
        // last reply arrives can reach the instance being disposed and be dropped, so each one waits for it to go.
        async Task<T> Next<T>(Func<Task<T>> command) { await Task.Delay(300); return await command(); }

        Assert.Equal("PONG", await ServiceIpcBridge.SendCommandAsync("PING", 5000, pipe)); // the server is up (a cold start can pass 500 ms)
        Assert.True(await Next(() => ServiceIpcBridge.IsSessionHostActiveAsync(pipe)));
        Assert.Equal("123 456 789 | Listening: 6565 (Port)", await Next(() => ServiceIpcBridge.SendCommandAsync("status", 2000, pipe)));
        Assert.True(await Next(() => ServiceIpcBridge.NotifyReloadSettingsAsync(pipe)));
        Assert.Equal(1, reloads);
        Assert.Equal("ERR:UNKNOWN", await Next(() => ServiceIpcBridge.SendCommandAsync("REBOOT", 2000, pipe)));

        Assert.Equal("OK:STOPPING", await Next(() => ServiceIpcBridge.SendCommandAsync("SHUTDOWN", 2000, pipe)));
        await shutdown.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await loop.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(await ServiceIpcBridge.IsSessionHostActiveAsync(pipe));
    }
}
