/*
 * Tests SignalingClient against an in-process SignalingServer on a free loopback port, started
 * anew for each test instance and disposed after it. Registering must return an ID, update
 * DeviceIdentity.Current, raise DeviceIdUpdated and store a DpapiProtector-protected token.
 * Resolving must handle spaced IDs, offline and unknown devices, and plain addresses that need no
 * server. A client aimed at an unused port covers the paths without a server.
 */
using IxraLix.Core.Common;
using IxraLix.Network;
using IxraLix.Security;
using IxraLix.Stubs;

namespace IxraLix.Tests;

public class SignalingClientTests : IDisposable
{
    private readonly string _url;
    private readonly SignalingServer _server;

    public SignalingClientTests()
    {
        _url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        _server = new SignalingServer(_url);
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task RegisterGivesAnIdThatResolvesToThisHostAndPort()
    {
        var client = new SignalingClient(_url);
        (string Id, string BackupId)? updated = null;
        // DeviceIdUpdated hands over both the ID and a 12-character backup ID.
        client.DeviceIdUpdated += (id, backupId) => updated = (id, backupId);
        try
        {
            string id = await client.RegisterAsync(7001);

            Assert.Equal(id, updated?.Id);
            Assert.Equal(12, updated!.Value.BackupId.Length);
            Assert.Equal(id, DeviceIdentity.Current.RawDeviceId);
            Assert.Equal(updated.Value.BackupId, DeviceIdentity.Current.RawBackupDeviceId);
            // The device token is saved protected and must unwrap to something non-empty.
            string savedToken = File.ReadAllText(Path.Combine(AppPaths.BaseDataDirectory, "device_token.dat"));
            Assert.True(DpapiProtector.IsProtected(savedToken));
            Assert.NotEmpty(DpapiProtector.UnprotectString(savedToken));

            var resolved = await client.ResolveDeviceAsync(DeviceIdentity.FormatId(id));
            Assert.True(resolved.Success, resolved.Error);
            Assert.Equal(("127.0.0.1", 7001, true), (resolved.TargetHost, resolved.Port, resolved.IsOnline));
        }
        finally
        {
            client.Stop();
        }
    }

    [Fact]
    public async Task UnknownAndOfflineDevicesGiveErrors()
    {
        var client = new SignalingClient(_url);
        string id = await client.RegisterAsync(7002);
        client.Stop();
        // After Stop, an "offline" heartbeat marks the device offline, so resolving fails with
        // IsOnline false.
        await client.SendHeartbeatAsync("offline");

        var offline = await client.ResolveDeviceAsync(id);
        Assert.False(offline.Success);
        Assert.False(offline.IsOnline);
        Assert.Contains(id, offline.Error);

        var unknown = await client.ResolveDeviceAsync("000 000 001");
        Assert.False(unknown.Success);
        // The error carries the ID without spaces, so input is normalized before lookup.
        Assert.Contains("000000001", unknown.Error);
    }

    [Fact]
    public async Task AddressesResolveWithoutAServerAndEmptyInputIsRefused()
    {
        var client = new SignalingClient($"http://127.0.0.1:{TestSupport.FreePort()}");

        var withPort = await client.ResolveDeviceAsync("127.0.0.1:7000");
        Assert.True(withPort.Success);
        Assert.Equal(("127.0.0.1", 7000), (withPort.TargetHost, withPort.Port));

        var plainIp = await client.ResolveTargetAsync("127.0.0.1");
        // An address with no port gets port 6565.
        Assert.Equal(("127.0.0.1", 6565), plainIp);

        var empty = await client.ResolveDeviceAsync("   ");
        Assert.False(empty.Success);
        Assert.False(string.IsNullOrEmpty(empty.Error));
    }

    [Fact]
    public async Task WithNoServerRegisterThrowsAndResolveReturnsItsError()
    {
        var client = new SignalingClient($"http://127.0.0.1:{TestSupport.FreePort()}");

        // Without a server RegisterAsync throws, while ResolveDeviceAsync returns a failure with
        // an error and ResolveTargetAsync returns null.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.RegisterAsync(7003));

        var resolved = await client.ResolveDeviceAsync("123456789");
        Assert.False(resolved.Success);
        Assert.False(string.IsNullOrEmpty(resolved.Error));
        Assert.Null(await client.ResolveTargetAsync("123456789"));
    }
}
