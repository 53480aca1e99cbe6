/*
 * End-to-end tests that run a real host listener and a real viewer connection over loopback. The
 * constructor resets the process-wide settings, installs an approval handler and starts the
 * listener on a free port. The handler counts requests in _asked and answers from _grant, so a
 * test sets _grant before connecting and checks _asked to see whether the host asked at all. Tests
 * change SettingsService to turn on the unattended password or the IP allow list, and Dispose puts
 * the defaults back and removes the temporary folder. Pins are kept in a file inside that folder.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxraLix.Core.Common;
using IxraLix.Core.Configuration;
using IxraLix.Input;
using IxraLix.Media;
using IxraLix.Network;
using IxraLix.Protocol;
using IxraLix.Security;

namespace IxraLix.Tests;

/// <summary>The host listener and the viewer connection joined over 127.0.0.1, as the program joins them.</summary>
public class SessionTests : IDisposable
{
    /// <summary>
    /// The viewer ID is written without spaces; the block test blocks the spaced form and unblocks
    /// this form, so both must reach the same entry.
    /// </summary>
    private const string ViewerId = "111222333";
    private readonly int _port = TestSupport.FreePort();
    private readonly string _dir = TestSupport.NewTempDir();
    private readonly LandeniaHostListener _listener = new(new DesktopCaptureService(), new InputInjector());
    private readonly List<LandeniaClientConnection> _clients = new();
    private readonly TrustedHostPinStore _pins;
    private Permissions _grant = Permissions.All;
    /// <summary>
    /// The approval handler runs on the listener's side, so the count is raised with Interlocked.
    /// </summary>
    private int _asked;

    public SessionTests()
    {
        // Settings are persisted and shared by the process, so each test starts from the defaults.
        SettingsService.SaveSettings(new AppSettings());
        _pins = new TrustedHostPinStore(Path.Combine(_dir, "trusted_devices.json"));
        // None refuses with the reason text; any other value approves with exactly that permission
        // set.
        _listener.ConnectionRequested += (_, e) =>
        {
            Interlocked.Increment(ref _asked);
            e.Approved = _grant != Permissions.None;
            e.GrantedPermissions = _grant;
            e.RejectReason = e.Approved ? "" : "Kullanıcı reddetti.";
        };
        _listener.Start(_port);
    }

    public void Dispose()
    {
        _clients.ForEach(c => c.Dispose());
        _listener.Dispose();
        SettingsService.SaveSettings(new AppSettings());
        Directory.Delete(_dir, true);
    }

    private async Task<LandeniaClientConnection> ConnectAsync(string pin = "")
    {
        var client = new LandeniaClientConnection(new SignalingClient($"http://127.0.0.1:{TestSupport.FreePort()}")) { PinStore = _pins };
        _clients.Add(client);
        await client.ConnectAsync($"127.0.0.1:{_port}", ViewerId, "Viewer PC", pin);
        return client;
    }

    /// <summary>
    /// Caps each wait at 10 seconds, so a missing event fails the test instead of hanging it.
    /// </summary>
    private static Task<T> Wait<T>(TaskCompletionSource<T> tcs) => tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));

    // A viewer played by hand from another loopback address, so that the lock-out it earns stays its own.
    private async Task<(bool Accepted, Permissions Permissions, string Reason)> OfferFromAsync(string localIp, string pin)
    {
        // The SslStream accepts any server certificate, skipping the pin check; the viewer sends
        // Hello and then SessionOffer and reads exactly one decision frame.
        using var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(localIp), 0));
        await tcp.ConnectAsync(IPAddress.Loopback, _port);
        using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("IxraLix-Host");
        var channel = new NetworkStreamChannel(ssl);
        await channel.SendFrameAsync(MessageSerializer.CreateHello("1.0.0", "444555666", "Raw viewer"));
        await channel.SendFrameAsync(MessageSerializer.CreateSessionOffer($"127.0.0.1:{_port}", pin));
        var decision = await channel.ReceiveFrameAsync();
        return MessageSerializer.ParseSessionDecision(decision!.Payload);
    }

    [Fact]
    public async Task ApprovalGrantsPermissionsAndRefusalReasonReachesViewer()
    {
        _grant = Permissions.ViewOnly | Permissions.Clipboard;
        var client = await ConnectAsync();
        Assert.True(client.IsConnected);
        // The viewer receives exactly the permissions the host's handler granted.
        Assert.Equal(Permissions.ViewOnly | Permissions.Clipboard, client.GrantedPermissions);

        _grant = Permissions.None;
        // The refusal reason set by the host reaches the viewer inside the exception message, and
        // a count of 2 shows that both attempts reached the handler.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync());
        Assert.Contains("Kullanıcı reddetti.", refused.Message);
        Assert.Equal(2, _asked);
    }

    [Fact]
    public async Task BlockedDeviceIsRefusedWithoutAsking()
    {
        BlockedDevicesService.BlockDevice("111 222 333", "Viewer PC");
        try
        {
            await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync());
            // A blocked device is turned away before ConnectionRequested is raised.
            Assert.Equal(0, _asked);
        }
        finally
        {
            BlockedDevicesService.UnblockDevice(ViewerId);
        }
    }

    [Fact]
    public async Task UnattendedPasswordApprovesAndThreeWrongOnesLockTheAddressOut()
    {
        // With AllowClipboard off, the correct unattended password grants ViewOnly, Audio, Input
        // and FileTransfer but not Clipboard, and the user is never asked.
        SettingsService.SaveSettings(new AppSettings { UnattendedPasswordHash = PasswordHasher.HashPassword("Dogru-Sifre-42"), AllowClipboard = false });

        var client = await ConnectAsync("Dogru-Sifre-42");
        Assert.Equal(0, _asked);
        Assert.Equal(Permissions.ViewOnly | Permissions.Audio | Permissions.Input | Permissions.FileTransfer, client.GrantedPermissions);

        var first = await OfferFromAsync("127.0.0.2", "yanlis");
        Assert.False(first.Accepted);
        Assert.Equal("Hatalı katılımsız erişim şifresi.", first.Reason);
        await OfferFromAsync("127.0.0.2", "yanlis");
        var third = await OfferFromAsync("127.0.0.2", "yanlis");
        Assert.Contains("kilitlendi", third.Reason);

        // Locked out: even the right password is not heard; the host closes before TLS.
        await Assert.ThrowsAnyAsync<Exception>(() => OfferFromAsync("127.0.0.2", "Dogru-Sifre-42"));
        // None of the wrong-password offers reached the approval handler.
        Assert.Equal(0, _asked);
    }

    [Fact]
    public async Task AllowListDropsOthersAndLetsEachFormIn()
    {
        SettingsService.SaveSettings(new AppSettings { AllowedIpList = "10.9.8.7, 192.168.1.*" });
        await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync());
        Assert.Equal(0, _asked);

        foreach (var form in new[] { "127.0.0.1", "127.0.0.*", "127.0.0.", "127.0.0.0/8" })
        {
            SettingsService.SaveSettings(new AppSettings { AllowedIpList = "10.9.8.7; " + form });
            var client = await ConnectAsync();
            Assert.True(client.IsConnected, form);
            client.Disconnect();
        }
    }

    [Fact]
    public async Task FirstConnectionLearnsThePinAndADifferentStoredPinFails()
    {
        // After the first connection the pin file holds this key, so on a first sight the
        // connection stores the pin it learned.
        string key = TrustedHostPinStore.NormalizeHostKey($"127.0.0.1:{_port}");
        (await ConnectAsync()).Disconnect();
        Assert.Contains(key, File.ReadAllText(Path.Combine(_dir, "trusted_devices.json")));

        // The listener presents the host certificate from GetOrCreateHostCertificate, so the
        // stored pin matches it and a second connection succeeds.
        string hostPin = CertificateHelper.GetPublicKeyPin(CertificateHelper.GetOrCreateHostCertificate());
        Assert.Equal(PinVerificationStatus.ValidMatch, new TrustedHostPinStore(Path.Combine(_dir, "trusted_devices.json"))
            .VerifyCertificate(key, CertificateHelper.GetOrCreateHostCertificate(), null, out _, out _));
        (await ConnectAsync()).Disconnect();

        using var rsa = RSA.Create(2048);
        using var other = new CertificateRequest("CN=Other", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Replacing the stored pin with another certificate's pin forces a mismatch on the next
        // connection.
        _pins.TrustPin(key, other);

        var mismatch = new TaskCompletionSource<(string DeviceId, string ExpectedPin, string ActualPin)>();
        var client = new LandeniaClientConnection(new SignalingClient($"http://127.0.0.1:{TestSupport.FreePort()}")) { PinStore = _pins };
        _clients.Add(client);
        client.CertificatePinMismatch += (_, e) => mismatch.TrySetResult(e);
        await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync($"127.0.0.1:{_port}", ViewerId, "Viewer PC", ""));
        // The event reports the stored pin as ExpectedPin and the host's real pin as ActualPin,
        // and the connection attempt throws.
        Assert.Equal((key, CertificateHelper.GetPublicKeyPin(other), hostPin), await Wait(mismatch));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task PingTimeArrives()
    {
        var client = await ConnectAsync();
        var ping = new TaskCompletionSource<long>();
        client.PingUpdated += (_, ms) => ping.TrySetResult(ms);
        // PingUpdated must fire within 10 seconds with a round trip between 0 and 5000 ms.
        Assert.InRange(await Wait(ping), 0, 5000);
    }

    [Fact]
    public async Task ClipboardTextArrivesOnlyWithClipboardPermission()
    {
        var received = new List<string>();
        // Assigning the delegate replaces any earlier handler.
        _listener.ClipboardTextReceived = received.Add;

        _grant = Permissions.ViewOnly | Permissions.FileTransfer;
        var without = await ConnectAsync();
        await without.SendClipboardAsync("gizli");
        await without.GetRemoteDirectoryAsync(_dir); // a round trip: the host has read the clipboard frame
        without.Disconnect();

        _grant = Permissions.ViewOnly | Permissions.Clipboard;
        var with = await ConnectAsync();
        await with.SendClipboardAsync("kopyalanan metin");
        await with.GetRemoteDirectoryAsync(_dir);

        // Only the text sent with Clipboard permission arrives; the first text was read by the
        // host and dropped.
        Assert.Equal(["kopyalanan metin"], received);
    }

    [Fact]
    public async Task FilesGoBothWaysAndFileActionsWork()
    {
        var client = await ConnectAsync();
        string source = Path.Combine(_dir, "kaynak.bin");
        byte[] content = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(source, content);

        // Upload into a given folder.
        string remote = Directory.CreateDirectory(Path.Combine(_dir, "uzak")).FullName;
        // The upload call returns before the host has written the file, so the test polls for it.
        await client.UploadFileToFolderAsync(source, remote);
        string uploaded = Path.Combine(remote, "kaynak.bin");
        await WaitForFileAsync(uploaded);
        Assert.Equal(SHA256.HashData(content), SHA256.HashData(File.ReadAllBytes(uploaded)));

        // Send to the default folder.
        string named = Path.Combine(_dir, $"varsayilan-{Guid.NewGuid():N}.txt");
        File.WriteAllText(named, "masaüstüne");
        await client.SendFileAsync(named);
        string received = Path.Combine(AppPaths.DownloadsDirectory, Path.GetFileName(named));
        await WaitForFileAsync(received);
        Assert.Equal("masaüstüne", File.ReadAllText(received));
        File.Delete(received);

        // A missing target folder is refused.
        string missing = Path.Combine(_dir, "yok");
        // Uploading to a missing folder raises no error for the viewer; the listing round trip
        // ensures the host has handled it before checking that no folder was made.
        await client.UploadFileToFolderAsync(source, missing);
        await client.GetRemoteDirectoryAsync(remote);
        Assert.False(Directory.Exists(missing));

        // Listing, download, create, rename, delete.
        var (current, items, error) = await client.GetRemoteDirectoryAsync(remote);
        // A successful listing has an empty error and echoes the folder that was listed.
        Assert.Equal(("", remote), (error, current));
        Assert.Equal(["kaynak.bin"], items.Select(i => i.Name));
        Assert.Equal(content.Length, items[0].Size);

        string local = Directory.CreateDirectory(Path.Combine(_dir, "yerel")).FullName;
        await client.DownloadFileFromRemoteAsync(uploaded, local);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(local, "kaynak.bin")));
        File.WriteAllBytes(Path.Combine(remote, "bos.bin"), []);
        // A zero-byte download must still finish; WaitAsync turns a hang into a failure.
        await client.DownloadFileFromRemoteAsync(Path.Combine(remote, "bos.bin"), local).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(File.ReadAllBytes(Path.Combine(local, "bos.bin")));
        var notFound = await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadFileFromRemoteAsync(Path.Combine(remote, "yok.bin"), local));
        // The host's "not found" text becomes the exception message.
        Assert.Equal("Dosya bulunamadı.", notFound.Message);
        // A local folder that can't be made (a file stands in its path) ends the download with that error.
        await Assert.ThrowsAnyAsync<IOException>(() => client.DownloadFileFromRemoteAsync(uploaded, Path.Combine(source, "alt")).WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.True((await client.SendFileActionAsync(FileActionType.CreateDirectory, remote, "yeni")).Success);
        Assert.True(Directory.Exists(Path.Combine(remote, "yeni")));
        Assert.True((await client.SendFileActionAsync(FileActionType.Rename, uploaded, "ad.bin")).Success);
        Assert.True(File.Exists(Path.Combine(remote, "ad.bin")));
        Assert.True((await client.SendFileActionAsync(FileActionType.Delete, Path.Combine(remote, "yeni"))).Success);
        Assert.False(Directory.Exists(Path.Combine(remote, "yeni")));
    }

    [Fact]
    public async Task FileJobsAreRefusedWithoutPermissionAndOutsideThePathRules()
    {
        // With ViewOnly only, each file operation gets the same permission text: listing in Error,
        // actions in the tuple, download as an exception, and upload is dropped silently.
        _grant = Permissions.ViewOnly;
        var client = await ConnectAsync();
        const string denied = "Dosya aktarımı izni kapalı.";
        Assert.Equal(denied, (await client.GetRemoteDirectoryAsync(_dir)).Error);
        Assert.Equal((false, denied), await client.SendFileActionAsync(FileActionType.CreateDirectory, _dir, "yeni"));
        Assert.Equal(denied, (await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadFileFromRemoteAsync(Path.Combine(_dir, "a"), _dir))).Message);
        string source = Path.Combine(_dir, "a.txt");
        File.WriteAllText(source, "x");
        string target = Directory.CreateDirectory(Path.Combine(_dir, "hedef")).FullName;
        await client.UploadFileToFolderAsync(source, target);
        await client.GetRemoteDirectoryAsync(_dir);
        Assert.Empty(Directory.GetFiles(target));
        client.Disconnect();

        _grant = Permissions.All;
        client = await ConnectAsync();
        // With every permission, the path rules still refuse a relative path, a folder name
        // containing "..", and deleting the volume root.
        Assert.NotEqual("", (await client.GetRemoteDirectoryAsync(Path.Combine("goreli", "yol"))).Error);
        var badName = await client.SendFileActionAsync(FileActionType.CreateDirectory, _dir, Path.Combine("..", "kacis"));
        Assert.False(badName.Success);
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(_dir)!, "kacis")));
        var root = await client.SendFileActionAsync(FileActionType.Delete, Path.GetPathRoot(_dir)!);
        Assert.False(root.Success);
        Assert.NotEqual("", root.ErrorMessage);
    }

    [Fact]
    public async Task DisconnectEndsTheSessionOnBothSides()
    {
        var hostSide = new TaskCompletionSource<string>();
        _listener.ClientDisconnected += (_, endpoint) => hostSide.TrySetResult(endpoint);
        var client = await ConnectAsync();
        var viewerSide = new TaskCompletionSource<string>();
        client.Disconnected += (_, reason) => viewerSide.TrySetResult(reason);
        await client.GetRemoteDirectoryAsync(_dir); // the session is running on both sides

        client.Disconnect();

        Assert.StartsWith("127.0.0.1:", await Wait(hostSide));
        await Wait(viewerSide);
        Assert.False(client.IsConnected);

        // The host going away in the middle of a download ends the download and the viewer's session.
        string big = Path.Combine(_dir, "buyuk.bin");
        // 32 << 20 is 33,554,432 bytes, large enough that the progress callback can stop the
        // listener while the download is still under way.
        File.WriteAllBytes(big, new byte[32 << 20]);
        client = await ConnectAsync();
        viewerSide = new TaskCompletionSource<string>();
        client.Disconnected += (_, reason) => viewerSide.TrySetResult(reason);
        // The callback stops the listener on a thread-pool thread and blocks until the stop is
        // done; the download must then fail with IOException and the viewer's Disconnected event
        // must fire.
        var download = client.DownloadFileFromRemoteAsync(big, Path.Combine(_dir, "yerel"), (_, _) => Task.Run(_listener.Stop).Wait());
        await Assert.ThrowsAsync<IOException>(() => download.WaitAsync(TimeSpan.FromSeconds(10)));
        await Wait(viewerSide);
        Assert.False(client.IsConnected);
    }

    private static async Task WaitForFileAsync(string path)
    {
        // Polls every 100 ms, up to 100 times, for at most about 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(path); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(path), path);
    }
}
