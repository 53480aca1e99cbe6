/*
 * Runs the host side of a remote desktop session. A TCP listener accepts viewers and wraps each
 * socket in TLS. Each viewer then passes an address lockout check, an optional IP allow list, a
 * device block list, and either PIN or local-user approval. Only then does the host stream screen
 * and audio and act on input, clipboard, monitor, security and file commands. Start launches a
 * background accept loop, and each client runs in its own HandleClientAsync task whose token is
 * linked to the listener's, so Stop cancels every session. Sessions share the injected capture
 * service and input injector, and a session counter stops capture only when the last session ends.
 * Failed PIN attempts are tracked per IP address in a static dictionary shared by every listener
 * instance in the process, and that dictionary is trimmed by age and by size.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using IxraLix.Media;
using IxraLix.Input;
using IxraLix.Protocol;
using IxraLix.Security;
using IxraLix.Native;
using IxraLix.Core.Configuration;

namespace IxraLix.Network
{
    /// <summary>
    /// Owns one listening socket at a time, which Start opens and Stop closes. Dispose only calls
    /// Stop.
    /// </summary>
    public class LandeniaHostListener : IDisposable
    {
        /// <summary>
        /// Size cap for the failed-PIN table. When a new failure arrives and the table already
        /// holds this many addresses, a forced trim runs before the new record is stored.
        /// </summary>
        private const int MaxTrackedFailedIps = 4096;
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private readonly DesktopCaptureService _captureService;
        private readonly InputInjector _inputInjector;
        private bool _isRunning;
        /// <summary>
        /// Number of approved sessions currently streaming. It is changed only through Interlocked
        /// because each session runs on its own task, and the shared capture service is stopped
        /// when it drops back to zero.
        /// </summary>
        private int _activeSessions;

        public int Port { get; private set; } = 6565;
        public bool IsListening => _isRunning;

        public event EventHandler<IncomingConnectionEventArgs> ConnectionRequested;
        public event EventHandler<string> ClientConnected;
        public event EventHandler<string> ClientDisconnected;
        public event EventHandler<string> StatusMessage;
        /// <summary>
        /// A plain delegate field rather than an event. It is invoked on the session's background
        /// task with the text the viewer sent, and only when clipboard permission was granted and
        /// the clipboard setting is on.
        /// </summary>
        public Action<string> ClipboardTextReceived;

        /// <summary>
        /// Serializes Start and Stop so that _isRunning, _cts and _listener always change together.
        /// </summary>
        private readonly object _lock = new object();

        // Brute force kalkanı
        private static readonly ConcurrentDictionary<string, PinFailureRecord> _failedPinAttempts = new ConcurrentDictionary<string, PinFailureRecord>();
        /// <summary>
        /// A third or later failure within the window locks the address for this long, measured
        /// from the failing attempt.
        /// </summary>
        private static readonly TimeSpan PinLockoutDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Failure counts reset once the address is not locked and its last attempt is older than
        /// this. EvictExpiredPinAttempts uses the same test to drop idle records.
        /// </summary>
        private static readonly TimeSpan PinFailureWindow = TimeSpan.FromMinutes(15);
        /// <summary>
        /// A static gate with a single slot, so PIN checks across all connections and listener
        /// instances run one at a time. Both outcome branches release it before the two-second
        /// penalty delay, so that delay does not hold up other checks.
        /// </summary>
        private static readonly SemaphoreSlim PinCheckGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// An immutable record that is replaced whole on each failure. LockedUntilUtc is
        /// DateTime.MinValue while the address has fewer than three failures, which reads as not
        /// locked.
        /// </summary>
        private sealed record PinFailureRecord(int FailCount, DateTime LockedUntilUtc, DateTime LastAttemptUtc);

        public LandeniaHostListener(DesktopCaptureService captureService, InputInjector inputInjector)
        {
            _captureService = captureService;
            _inputInjector = inputInjector;
        }

        /// <summary>
        /// Binds to every local interface on the given port. The method returns as soon as the
        /// socket is listening, and clients are accepted in the background.
        /// </summary>
        public void Start(int port = 6565)
        {
            lock (_lock)
            {
                // Calling Start again while running is a no-op, and the port argument of that call
                // is ignored.
                if (_isRunning) return;

                Port = port;
                _cts = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Any, port);
                
                // The reuse option is set before _listener.Start, because it must be on the socket
                // before it binds to take effect.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                
                _listener.Start();
                _isRunning = true;

                StatusMessage?.Invoke(this, $"IxraLix Sunucusu {port} portunda dinlemeye başladı.");
                // The accept loop is not awaited. Its errors surface only as StatusMessage events,
                // and it stops when this token is cancelled.
                _ = AcceptClientsLoopAsync(_cts.Token);
            }
        }

        /// <summary>
        /// Tears down in a fixed order: cancel, close the socket, stop capture, release keys,
        /// dispose. Calling Stop when not running does nothing.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;

                _isRunning = false;
                // Cancelling first lets the pending accept and every session's linked token see
                // cancellation before the listening socket is torn down.
                _cts?.Cancel();

                try { _listener?.Stop(); } catch { }

                // Capture is stopped and held keys released here directly, not left to each
                // session's cleanup, so nothing keeps running or stays pressed after Stop.
                _captureService.Stop();
                _inputInjector.ReleaseAllKeys();

                // Disposing and clearing the source lets a later Start create a fresh one, so Stop
                // followed by Start works.
                _cts?.Dispose();
                _cts = null;
                _listener = null;

                StatusMessage?.Invoke(this, "IxraLix Sunucusu durduruldu.");
            }
        }

        /// <summary>
        /// Runs until cancellation, until Stop clears _isRunning, or until the listener is gone.
        /// Each accepted client is handed off so the loop can go straight back to accepting.
        /// </summary>
        private async Task AcceptClientsLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _isRunning && _listener != null)
            {
                try
                {
                    // Passing the token makes Stop's cancel end a pending accept with
                    // OperationCanceledException, which breaks the loop.
                    var client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                    // The client task gets the server token and is not awaited, so one slow or
                    // stalled viewer does not block other connections.
                    _ = Task.Run(() => HandleClientAsync(client, token), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // After Stop, closing the socket can make the accept throw errors other than
                    // cancellation. _isRunning tells shutdown apart from a transient failure,
                    // which is reported before the loop tries again.
                    if (!_isRunning) break;
                    StatusMessage?.Invoke(this, "İstemci kabul hatası: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drives one connection from start to finish. The steps run in this order: lockout check,
        /// TLS, allow list, Hello, SessionOffer, block list, PIN or local approval, decision frame,
        /// monitor list, audio and video streaming, the command loop, then cleanup. The outer
        /// finally raises ClientDisconnected and writes an audit entry for every client that got
        /// through TLS, including rejected ones.
        /// </summary>
        private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken serverToken)
        {
            // remoteEp keeps the port and is used for display and events. clientIp is the bare
            // address and keys the failure table, so reconnecting from a new port still counts
            // against the same record. clientIp is empty when the endpoint is not an IP endpoint,
            // and then no failure tracking happens.
            string remoteEp = tcpClient.Client.RemoteEndPoint?.ToString() ?? "Unknown";
            string clientIp = (tcpClient.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
            string peerName = "Unknown";
            string peerId = "Unknown";

            // Brute force kilit kontrolü
            DateTime nowUtc = DateTime.UtcNow;
            // Each new connection also cleans expired failure records, without forcing a size
            // trim.
            EvictExpiredPinAttempts(nowUtc, forceTrim: false);

            // This lockout check runs before the TLS handshake, so a locked address is turned away
            // without costing a handshake.
            if (!string.IsNullOrEmpty(clientIp) && _failedPinAttempts.TryGetValue(clientIp, out var failRec))
            {
                if (failRec.LockedUntilUtc > nowUtc)
                {
                    // Rounds the remaining time down to whole minutes and adds one, so it never
                    // shows zero. For example, 4.5 minutes left shows 5, and 12 seconds left shows
                    // 1.
                    int minsLeft = (int)(failRec.LockedUntilUtc - nowUtc).TotalMinutes + 1;
                    StatusMessage?.Invoke(this, $"[Güvenlik Duvarı] {clientIp} bağlantısı engellendi ({minsLeft} dk kaba kuvvet kalkanı süresi kaldı).");
                    tcpClient.Close();
                    return;
                }
            }

            using CancellationTokenSource clientCts = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
            // This token fires when the listener stops, or when clientCts is disposed as the
            // method exits.
            CancellationToken token = clientCts.Token;
            Stream stream = tcpClient.GetStream();

            // TLS el sıkışması
            try
            {
                // No client certificate is requested, so peers are identified later by the Hello,
                // the PIN or local approval, not by TLS. Only TLS 1.2 and 1.3 are accepted.
                X509Certificate2 serverCert = CertificateHelper.GetOrCreateHostCertificate();
                // leaveInnerStreamOpen is false, so disposing the TLS stream also closes the
                // underlying network stream.
                SslStream sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
                await sslStream.AuthenticateAsServerAsync(serverCert, clientCertificateRequired: false, SslProtocols.Tls12 | SslProtocols.Tls13, checkCertificateRevocation: false).ConfigureAwait(false);
                // From here on every frame goes through the encrypted stream.
                stream = sslStream;
            }
            catch (Exception ex)
            {
                // A failed handshake returns before the main try block, so neither
                // ClientDisconnected nor the audit entry fires for this client.
                StatusMessage?.Invoke(this, "[TLS Güvenlik] " + remoteEp + " ile şifreli kanal kurulamadı: " + ex.Message);
                tcpClient.Close();
                return;
            }

            using NetworkStreamChannel channel = new NetworkStreamChannel(stream);

            try
            {
                // The settings read here are the object consulted for every later permission check
                // in this session.
                AppSettings settings = SettingsService.Current;

                // Geliştirilmiş IP Whitelist Denetleyicisi (CIDR, Wildcard destekli)
                if (!string.IsNullOrWhiteSpace(settings.AllowedIpList))
                {
                    // The allow list is enforced only when it is non-blank; a blank list admits
                    // any address. A rejected address gets no decision frame, but the outer
                    // finally still raises ClientDisconnected.
                    bool isAllowed = IsIpAllowedByList(clientIp, settings.AllowedIpList);
                    if (!isAllowed)
                    {
                        StatusMessage?.Invoke(this, "[Güvenlik Uyarısı] İzin verilmeyen IP bağlantısı reddedildi: " + clientIp);
                        return;
                    }
                }
                // The first frame must be Hello and the second SessionOffer. Any other frame, or a
                // closed stream, ends the session without a reply.
                var hello = await channel.ReceiveFrameAsync(token).ConfigureAwait(false);
                if (hello == null || hello.Type != MessageType.Hello) return;

                // The peer id and name are copied into the outer variables so the final audit
                // entry can name the peer even if a later step fails.
                var (_, remoteId, remoteName) = MessageSerializer.ParseHello(hello.Payload);
                peerId = remoteId;
                peerName = remoteName;

                var reqFrame = await channel.ReceiveFrameAsync(token).ConfigureAwait(false);
                // Two empty length-prefixed strings take one length byte each, so two bytes is the
                // smallest well-formed offer payload.
                if (reqFrame == null || reqFrame.Type != MessageType.SessionOffer || reqFrame.Payload.Length < 2) return;

                // The payload holds the target device id followed by the PIN, both written as
                // BinaryReader-compatible length-prefixed strings.
                using var reader = new BinaryReader(new MemoryStream(reqFrame.Payload));
                string targetDeviceId = reader.ReadString();
                string providedPin = reader.ReadString();

                // The same args object is handed to ConnectionRequested handlers, which decide the
                // session by setting Approved, GrantedPermissions and RejectReason.
                var args = new IncomingConnectionEventArgs
                {
                    RemoteEndPoint = remoteEp,
                    DeviceId = remoteId,
                    DeviceName = remoteName,
                    Pin = providedPin
                };

                // Cihaz Güvenlik Kara Listesi Kontrolü
                bool isBlocked = BlockedDevicesService.IsBlocked(remoteId);
                // The block list is checked before the PIN, so a blocked device is refused even
                // when it supplies the correct password.
                if (isBlocked)
                {
                    args.Approved = false;
                    args.RejectReason = "Bu cihaz bu bilgisayar tarafından engellenmiştir.";
                    StatusMessage?.Invoke(this, $"[Güvenlik] Engellenen cihaz ({remoteName} - {remoteId}) bağlantı denedi, otomatik reddedildi.");

                    // Engelli ret mesajı gönder
                    var blockedDecision = MessageSerializer.CreateSessionDecision(false, Permissions.None, args.RejectReason);
                    await channel.SendFrameAsync(blockedDecision, token).ConfigureAwait(false);
                    return;
                }

                // Katılımsız Erişim Kimlik Doğrulaması
                if (!string.IsNullOrEmpty(providedPin))
                {
                    // Bir seferde tek şifre denetimi: aynı adresten paralel denemeler birbirinin kaydından sayar ve kilidi görür
                    await PinCheckGate.WaitAsync(token).ConfigureAwait(false);
                    // The lock is checked again under the gate because a parallel connection from
                    // the same address may have locked it after the check that ran before TLS.
                    bool lockedOut = _failedPinAttempts.TryGetValue(clientIp, out var lockRec) && lockRec.LockedUntilUtc > DateTime.UtcNow;
                    // Approval needs all four conditions: no active lock, unattended access
                    // enabled, a stored hash present, and a matching PIN. If any one fails, the
                    // failure branch runs, so even a correct PIN sent while locked counts as a new
                    // failure.
                    if (!lockedOut && settings.EnableUnattendedAccess && !string.IsNullOrEmpty(settings.UnattendedPasswordHash) && PasswordHasher.VerifyPassword(providedPin, settings.UnattendedPasswordHash))
                    {
                        args.Approved = true;
                        // Every unattended session gets view and audio rights; the settings below
                        // decide which further rights are added.
                        Permissions unattendedPerms = Permissions.ViewOnly | Permissions.Audio;
                        // Fare veya klavye izni açıksa giriş kontrolünü aktif et
                        if (settings.AllowMouse || settings.AllowKeyboard) unattendedPerms |= Permissions.Input;
                        // Clipboard and file transfer are granted only when their settings are on
                        // now. The session loop checks those same settings again before acting on
                        // each frame.
                        if (settings.AllowClipboard) unattendedPerms |= Permissions.Clipboard;
                        if (settings.AllowFileTransfer) unattendedPerms |= Permissions.FileTransfer;
                        args.GrantedPermissions = unattendedPerms;

                        // Başarılı doğrulama sonrası hata sayacını temizle
                        if (!string.IsNullOrEmpty(clientIp))
                        {
                            // A successful PIN wipes the address's failure history completely.
                            _failedPinAttempts.TryRemove(clientIp, out _);
                        }
                        PinCheckGate.Release();

                        StatusMessage?.Invoke(this, $"Katılımsız şifre doğrulandı: {remoteName} ({remoteEp}) bağlandı.");
                    }
                    else
                    {
                        // Hatalı şifre! Brute-force deneme saymaya başla
                        DateTime attemptTimeUtc = DateTime.UtcNow;
                        // Starts at one for an address with no record or no usable IP. Otherwise
                        // it continues or restarts the existing count.
                        int failCount = 1;
                        if (!string.IsNullOrEmpty(clientIp) && _failedPinAttempts.TryGetValue(clientIp, out var rec))
                        {
                            // The count restarts only when the address is not locked and more than
                            // 15 minutes passed since its last attempt. For example, failures at
                            // 10:00 and 10:05 give count 2. A failure at 10:10 makes it 3 and
                            // locks the address until 10:15. A failure at 10:30 instead of 10:10
                            // would restart the count at 1.
                            bool shouldResetWindow = rec.LockedUntilUtc <= attemptTimeUtc && (attemptTimeUtc - rec.LastAttemptUtc) > PinFailureWindow;
                            failCount = shouldResetWindow ? 1 : (rec.FailCount + 1);
                        }

                        // The third failure, and every further failure inside the window, sets a
                        // fresh lock five minutes after that attempt. Lower counts store MinValue,
                        // meaning no lock.
                        DateTime lockUntil = failCount >= 3 ? attemptTimeUtc.Add(PinLockoutDuration) : DateTime.MinValue;
                        if (!string.IsNullOrEmpty(clientIp))
                        {
                            // The size cap is enforced just before adding, so the table can hold
                            // at most one record above the cap after this store.
                            if (_failedPinAttempts.Count >= MaxTrackedFailedIps)
                            {
                                EvictExpiredPinAttempts(attemptTimeUtc, forceTrim: true);
                            }
                            // The indexer overwrites any existing record with the new count, lock
                            // time and attempt time.
                            _failedPinAttempts[clientIp] = new PinFailureRecord(failCount, lockUntil, attemptTimeUtc);
                        }
                        // The gate is released before the delay, so other connections can check
                        // their PINs during this connection's penalty wait.
                        PinCheckGate.Release();

                        StatusMessage?.Invoke(this, $"[Güvenlik Uyarısı] {clientIp} hatalı şifre girdi! (Hatalı deneme: {failCount}/3)");
                        // The two-second delay before replying slows repeated guessing on this
                        // connection. A server stop cancels it, and the session then ends through
                        // the outer catch.
                        await Task.Delay(2000, token).ConfigureAwait(false);
                        args.Approved = false;
                        // The lockout text states five minutes to match PinLockoutDuration, and is
                        // used only when the count just reached three or more.
                        args.RejectReason = (failCount >= 3) ? "Çok fazla hatalı şifre denemesi. IP adresiniz 5 dakika süreyle kilitlendi." : "Hatalı katılımsız erişim şifresi.";

                        var badPinDecision = MessageSerializer.CreateSessionDecision(false, Permissions.None, args.RejectReason);
                        await channel.SendFrameAsync(badPinDecision, token).ConfigureAwait(false);
                        return;
                    }
                }

                // If not approved by unattended access, ask the local user
                if (!args.Approved)
                {
                    // Handlers run synchronously on this session task, and the PIN-less path waits
                    // here until they return. With no subscriber, the request stays unapproved and
                    // is denied.
                    ConnectionRequested?.Invoke(this, args);
                }

                // The denial carries whatever RejectReason the handler set, which is null if the
                // handler set none.
                if (!args.Approved)
                {
                    var denyFrame = MessageSerializer.CreateSessionDecision(false, Permissions.None, args.RejectReason);
                    await channel.SendFrameAsync(denyFrame, token).ConfigureAwait(false);
                    return;
                }

                // The viewer learns its granted permissions before any media or monitor frame is
                // sent.
                var approveFrame = MessageSerializer.CreateSessionDecision(true, args.GrantedPermissions, "Bağlantı kabul edildi.");
                await channel.SendFrameAsync(approveFrame, token).ConfigureAwait(false);
                ClientConnected?.Invoke(this, $"{remoteName} ({remoteEp})");
                // Approved sessions write a Connected audit entry with the permission set. The
                // outer finally later writes the Disconnected entry.
                AuditLogger.LogSession(remoteName, remoteId, remoteEp, args.GrantedPermissions.ToString(), "Connected");

                // Broadcast monitor list to viewer
                try
                {
                    // Sending the monitor list is best-effort; if it fails, the error is swallowed
                    // and the session continues without it.
                    var monitors = MonitorManager.GetMonitors();
                    string[] monitorNames = new string[monitors.Count];
                    for (int mi = 0; mi < monitors.Count; mi++)
                        monitorNames[mi] = monitors[mi].ToString();
                    var monListFrame = MessageSerializer.CreateMonitorList(monitorNames);
                    await channel.SendFrameAsync(monListFrame, token).ConfigureAwait(false);
                }
                catch { }

                // Audio starts only when the grant includes Audio and AllowAudio is on. Unattended
                // sessions always get the Audio flag, so this setting is what gates them.
                AudioCaptureService audioCapture = null;
                int pendingAudioFrames = 0;
                // The audio service is created per session, and the finally below stops and
                // disposes it.
                if (args.GrantedPermissions.HasFlag(Permissions.Audio) && settings.AllowAudio)
                {
                    audioCapture = new AudioCaptureService();
                    audioCapture.StatusChanged += (_, msg) => StatusMessage?.Invoke(this, "[Ses] " + msg);
                    // The capture service does not await this async handler, so several sends can
                    // be in flight at once; the counter below limits them.
                    audioCapture.AudioCaptured += async (s, pcm) =>
                    {
                        if (token.IsCancellationRequested) return;
                        // At most eight audio sends may be pending. The ninth arrival raises the
                        // counter to 9, undoes the increment, and drops its PCM block.
                        if (Interlocked.Increment(ref pendingAudioFrames) > 8)
                        {
                            Interlocked.Decrement(ref pendingAudioFrames);
                            return; // Backpressure wall - drop frame
                        }
                        try
                        {
                            var audioFrame = MessageSerializer.CreateAudioFrame(pcm, audioCapture.SampleRate, audioCapture.Channels);
                            await channel.SendFrameAsync(audioFrame, token).ConfigureAwait(false);
                        }
                        catch { }
                        finally
                        {
                            Interlocked.Decrement(ref pendingAudioFrames);
                        }
                    };
                    audioCapture.Start();
                }

                // Both the frame counter and the busy flag are captured by the handler closure, so
                // each session numbers and throttles its own frames.
                uint frameCounter = 0;
                int isSendingVideoFrame = 0; // 0 = free, 1 = busy

                // The shared capture service raises one event per captured JPEG. Every session
                // attached to it receives the frame through its own handler like this one.
                EventHandler<byte[]> captureHandler = async (s, jpegBytes) =>
                {
                    // Frames that arrive after the session token is cancelled are ignored instead
                    // of being written to a closed channel.
                    if (token.IsCancellationRequested) return;
                    // Gerçek Zamanlı Frame Drop mekanizması (Geciktirme Koruması)
                    // Önceki kare hâlâ gönderiliyorsa yeni kareyi atla.
                    if (Interlocked.CompareExchange(ref isSendingVideoFrame, 1, 0) != 0)
                    {
                        return; // Drop frame
                    }

                    try
                    {
                        // The counter advances only for frames that get past the busy check, so
                        // dropped frames do not shift the keyframe numbering.
                        uint currentFrame = Interlocked.Increment(ref frameCounter);
                        // Marks frame 1 and every 30th frame after it (1, 31, 61 and so on) as
                        // keyframes.
                        bool isKeyframe = (currentFrame % 30 == 1);
                        var videoFrame = MessageSerializer.CreateVideoFrame(_captureService.Width, _captureService.Height, currentFrame, isKeyframe, jpegBytes);
                        await channel.SendFrameAsync(videoFrame, token).ConfigureAwait(false);
                    }
                    catch { }
                    finally
                    {
                        // The flag is cleared even after a failed send, so one broken send does
                        // not block all later frames.
                        Volatile.Write(ref isSendingVideoFrame, 0);
                    }
                };

                // The handler is attached and the session counted before capture starts, which
                // makes the first captured frame reach this session. The finally block undoes
                // both.
                _captureService.FrameCaptured += captureHandler;
                Interlocked.Increment(ref _activeSessions);
                // Capture is started with this session's FPS and JPEG quality settings each time a
                // session is approved.
                _captureService.Start(settings.TargetFps, settings.JpegQuality);

                try
                {
                    // The main command loop. A null frame means the viewer closed the stream and
                    // ends the session normally.
                    while (!token.IsCancellationRequested)
                    {
                        var frame = await channel.ReceiveFrameAsync(token).ConfigureAwait(false);
                        if (frame == null) break;

                        // File commands need both the global setting and the granted permission.
                        // This is recomputed for each incoming frame.
                        bool fileAccess = settings.AllowFileTransfer && args.GrantedPermissions.HasFlag(Permissions.FileTransfer);

                        switch (frame.Type)
                        {
                            case MessageType.Ping:
                                // The viewer's timestamp is echoed back unchanged in a Pong.
                                long ts = MessageSerializer.ParseTimestamp(frame.Payload);
                                await channel.SendFrameAsync(MessageSerializer.CreatePong(ts), token).ConfigureAwait(false);
                                break;

                            case MessageType.MonitorSelect:
                                // Switching monitors requires no permission flag, and the index is
                                // passed to the capture service exactly as received.
                                int selIdx = MessageSerializer.ParseMonitorSelect(frame.Payload);
                                _captureService.SelectMonitor(selIdx);
                                StatusMessage?.Invoke(this, $"Monitör değiştirildi: index {selIdx}");
                                break;

                            case MessageType.InputEvent:
                                // Input frames are silently ignored unless the session holds the
                                // Input permission.
                                if (args.GrantedPermissions.HasFlag(Permissions.Input))
                                {
                                    ProcessInputFrame(frame.Payload);
                                }
                                break;

                            case MessageType.ClipboardUpdate:
                                // Clipboard text is forwarded only when the permission was granted
                                // and the clipboard setting is still on.
                                if (args.GrantedPermissions.HasFlag(Permissions.Clipboard) && settings.AllowClipboard)
                                {
                                    string receivedText = MessageSerializer.ParseClipboardUpdate(frame.Payload);
                                    ClipboardTextReceived?.Invoke(receivedText);
                                }
                                break;

                            case MessageType.FileOffer:
                                // The offer is parsed before the permission check so that a denial
                                // can quote the transfer id. The upload handler reads the chunk
                                // frames from this same channel, so this loop pauses until the
                                // upload finishes.
                                var (fId, fName, fSize, fSha256, fTargetDir) = MessageSerializer.ParseFileOfferEx(frame.Payload);
                                if (fileAccess)
                                    await HandleIncomingFileOfferAsync(channel, fId, fName, fSize, fSha256, fTargetDir, token).ConfigureAwait(false);
                                else
                                    await channel.SendFrameAsync(MessageSerializer.CreateFileAck(fId, 0, false, "Dosya aktarımı izni kapalı."), token).ConfigureAwait(false);
                                break;

                            case MessageType.FileListRequest:
                                // The path is parsed first so that a denied request still echoes
                                // the requested path with an empty list.
                                string listPath = MessageSerializer.ParseFileListRequest(frame.Payload);
                                if (fileAccess)
                                    await HandleFileListRequestAsync(channel, listPath, token).ConfigureAwait(false);
                                else
                                    await channel.SendFrameAsync(MessageSerializer.CreateFileListResponse(listPath, new System.Collections.Generic.List<RemoteFileItem>(), "Dosya aktarımı izni kapalı."), token).ConfigureAwait(false);
                                break;

                            case MessageType.FileDownloadRequest:
                                // The transfer id is parsed before the permission check for the
                                // same reason as with file offers.
                                var (dlTransferId, dlRemotePath) = MessageSerializer.ParseFileDownloadRequest(frame.Payload);
                                if (fileAccess)
                                    await HandleFileDownloadRequestAsync(channel, dlTransferId, dlRemotePath, token).ConfigureAwait(false);
                                else
                                    await channel.SendFrameAsync(MessageSerializer.CreateFileAck(dlTransferId, 0, false, "Dosya aktarımı izni kapalı."), token).ConfigureAwait(false);
                                break;

                            case MessageType.FileActionRequest:
                                // A denied action gets a failure response that carries no path.
                                var (actType, actPath, actArg) = MessageSerializer.ParseFileActionRequest(frame.Payload);
                                if (fileAccess)
                                    await HandleFileActionRequestAsync(channel, actType, actPath, actArg, token).ConfigureAwait(false);
                                else
                                    await channel.SendFrameAsync(MessageSerializer.CreateFileActionResponse(false, "Dosya aktarımı izni kapalı."), token).ConfigureAwait(false);
                                break;

                            case MessageType.SecurityAction:
                                // Security actions such as lock or input blocking fall under the
                                // Input permission, not a separate flag.
                                if (args.GrantedPermissions.HasFlag(Permissions.Input))
                                {
                                    var secAction = MessageSerializer.ParseSecurityAction(frame.Payload);
                                    HandleSecurityAction(secAction);
                                }
                                break;

                            case MessageType.Disconnect:
                                // Returning here still runs the inner cleanup and the outer
                                // disconnect handling.
                                return;
                        }
                    }
                }
                finally
                {
                    // Cleanup runs whether the loop ended normally, through Disconnect, or by an
                    // exception.
                    audioCapture?.Stop();
                    audioCapture?.Dispose();
                    _captureService.FrameCaptured -= captureHandler;
                    // Only the last session to leave stops the shared capture service; other
                    // sessions keep streaming.
                    if (Interlocked.Decrement(ref _activeSessions) == 0) _captureService.Stop();
                    _inputInjector.ReleaseAllKeys();
                    // Turns input blocking off so a BlockRemoteInput action does not outlive the
                    // session that issued it.
                    NativeMethods.BlockInput(false);
                }
            }
            catch (Exception ex)
            {
                // Cancellation, I/O failures and malformed frames all end the session here with
                // the error message as a status update.
                StatusMessage?.Invoke(this, "Oturum sonlandı: " + ex.Message);
            }
            finally
            {
                // ClientDisconnected receives only the endpoint, while ClientConnected received
                // "name (endpoint)".
                ClientDisconnected?.Invoke(this, remoteEp);
                AuditLogger.LogSession(peerName, peerId, remoteEp, "None", "Disconnected");
            }
        }

        // Binary input parser
        private void ProcessInputFrame(byte[] payload)
        {
            // The first byte is the subtype and the remaining bytes are its fields. Each case
            // compares the bytes left with its field size and silently ignores short frames and
            // unknown subtypes.
            if (payload == null || payload.Length == 0) return;
            byte subType = payload[0];

            try
            {
                using var ms = new MemoryStream(payload);
                using var r = new BinaryReader(ms);
                // Reads the subtype byte again so the reader sits at the first field.
                r.ReadByte(); // consume subtype

                switch (subType)
                {
                    case 0x01: // Mouse Move
                        // Two 8-byte doubles, so 16 bytes are needed after the subtype.
                        if (ms.Length - ms.Position < 16) break;
                        double x = r.ReadDouble();
                        double y = r.ReadDouble();
                        _inputInjector.InjectMouseMove(x, y);
                        break;
                    case 0x02: // Mouse Down
                        // The button code is one byte and is passed through unchanged.
                        if (ms.Length - ms.Position < 1) break;
                        byte btnDown = r.ReadByte();
                        _inputInjector.InjectMouseButton(btnDown, true);
                        break;
                    case 0x03: // Mouse Up
                        if (ms.Length - ms.Position < 1) break;
                        byte btnUp = r.ReadByte();
                        _inputInjector.InjectMouseButton(btnUp, false);
                        break;
                    case 0x04: // Key Down
                        // A 2-byte virtual key plus a 1-byte extended flag make 3 bytes.
                        if (ms.Length - ms.Position < 3) break;
                        ushort vkDown = r.ReadUInt16();
                        bool isExtDown = r.ReadBoolean();
                        _inputInjector.InjectKey(vkDown, true, isExtDown);
                        break;
                    case 0x05: // Key Up
                        if (ms.Length - ms.Position < 3) break;
                        ushort vkUp = r.ReadUInt16();
                        bool isExtUp = r.ReadBoolean();
                        _inputInjector.InjectKey(vkUp, false, isExtUp);
                        break;
                    case 0x06: // Mouse Wheel
                        // The wheel delta is one 4-byte signed integer.
                        if (ms.Length - ms.Position < 4) break;
                        int delta = r.ReadInt32();
                        _inputInjector.InjectMouseWheel(delta);
                        break;
                    case 0x07: // Unicode Type
                        // The text is a length-prefixed string with no size check beforehand.
                        // Truncated data throws and is swallowed by the catch below. Key code 0 is
                        // passed along with the text.
                        string textToType = r.ReadString();
                        _inputInjector.InjectKey(0, true, false, textToType);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases all keys both before and after the action, so modifiers the viewer is holding
        /// neither combine with the action nor stay down afterwards.
        /// </summary>
        private void HandleSecurityAction(SecurityActionType action)
        {
            _inputInjector.ReleaseAllKeys();

            switch (action)
            {
                case SecurityActionType.CtrlAltDel:
                    NativeMethods.TriggerCtrlAltDelOrTaskManager();
                    break;
                case SecurityActionType.TaskManager:
                    // First tries to launch Task Manager through the shell, then falls back to
                    // cmd's start command. If both fail, nothing is reported.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); }
                    catch
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c start taskmgr.exe", CreateNoWindow = true, UseShellExecute = false }); }
                        catch { }
                    }
                    break;
                case SecurityActionType.LockWorkStation:
                    NativeMethods.LockWorkStation();
                    break;
                case SecurityActionType.BlockRemoteInput:
                    // The block stays on until an UnblockRemoteInput action arrives or the
                    // session's cleanup turns it off.
                    NativeMethods.BlockInput(true);
                    StatusMessage?.Invoke(this, "Karşı tarafın fiziksel fare ve klavyesi kilitlendi.");
                    break;
                case SecurityActionType.UnblockRemoteInput:
                    NativeMethods.BlockInput(false);
                    StatusMessage?.Invoke(this, "Karşı tarafın fiziksel fare ve klavye kilidi açıldı.");
                    break;
            }

            _inputInjector.ReleaseAllKeys();
        }

        /// <summary>
        /// Receives an upload in these steps: validate the target, check the directory, the size
        /// and the free space, pick a non-clashing name, send an accepting ack, stream the chunks
        /// into a .part file while hashing them, then check the length and hash and rename. Each
        /// rejection sends a FileAck with success false.
        /// </summary>
        private async Task HandleIncomingFileOfferAsync(NetworkStreamChannel channel, string transferId, string fileName, long fileSize, string expectedSha256, string targetDir, CancellationToken ct)
        {
            string tempFilePath = null;
            long received = 0;
            try
            {
                // Only the guard's resolved directory and cleaned file name are used from here on.
                // The raw name appears only in this status message.
                if (!RemotePathGuard.TryValidateUploadTarget(targetDir, fileName, out var targetPath, out var safeFileName, out var denyReason))
                {
                    StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Dosya yükleme reddedildi ({fileName} -> {targetDir}): {denyReason}");
                    var denyAck = MessageSerializer.CreateFileAck(transferId, 0, false, denyReason!);
                    await channel.SendFrameAsync(denyAck, ct).ConfigureAwait(false);
                    return;
                }

                // Hedef dizin kontrolü / oluşturma
                if (!string.IsNullOrWhiteSpace(targetDir))
                {
                    // When the viewer names a directory, it must already exist. When it names
                    // none, the guard's resolved default is created on demand.
                    if (!Directory.Exists(targetPath))
                    {
                        var dirErr = MessageSerializer.CreateFileAck(transferId, 0, false, "Hedef klasör bulunamadı.");
                        await channel.SendFrameAsync(dirErr, ct).ConfigureAwait(false);
                        return;
                    }
                }
                else
                {
                    if (!Directory.Exists(targetPath))
                    {
                        Directory.CreateDirectory(targetPath);
                    }
                }

                // Güvenlik Doğrulaması: Boyut Kontrolü (0 - 10 GB limiti)
                if (fileSize < 0 || fileSize > 10L * 1024 * 1024 * 1024)
                {
                    // Sizes below zero or above 10 GiB (10,737,418,240 bytes) are refused. A file
                    // of exactly 10 GiB passes.
                    StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Reddedildi: '{safeFileName}' geçersiz boyut ({fileSize} bayt).");
                    var sizeErr = MessageSerializer.CreateFileAck(transferId, 0, false, "Geçersiz veya azami limiti (10 GB) aşan dosya boyutu.");
                    await channel.SendFrameAsync(sizeErr, ct).ConfigureAwait(false);
                    return;
                }

                // Disk Alanı Kontrolü
                try
                {
                    // Requires the file size plus 500 MiB of free space; a 1 GiB upload needs
                    // about 1.5 GiB free. If the drive cannot be queried, the check is skipped and
                    // the upload goes ahead.
                    string root = Path.GetPathRoot(targetPath) ?? "C:\\";
                    DriveInfo drive = new DriveInfo(root);
                    if (drive.AvailableFreeSpace < fileSize + (500L * 1024 * 1024)) // 500 MB emniyet payı
                    {
                        StatusMessage?.Invoke(this, $"[Hata] Yetersiz disk alanı: '{safeFileName}' için hedef sürücüde yeterli yer yok.");
                        var diskErr = MessageSerializer.CreateFileAck(transferId, 0, false, "Hedef sürücüde yeterli disk alanı yok.");
                        await channel.SendFrameAsync(diskErr, ct).ConfigureAwait(false);
                        return;
                    }
                }
                catch { }

                // Çakışmayan benzersiz isim üret (Örn: "Belge (1).txt")
                string nameWithoutExt = Path.GetFileNameWithoutExtension(safeFileName);
                string ext = Path.GetExtension(safeFileName);
                // If "report.txt" exists, the next tries are "report (1).txt", then "report
                // (2).txt", and so on until a free name is found.
                string uniqueFilePath = Path.Combine(targetPath, safeFileName);

                int uniqueCounter = 1;
                while (File.Exists(uniqueFilePath))
                {
                    uniqueFilePath = Path.Combine(targetPath, $"{nameWithoutExt} ({uniqueCounter}){ext}");
                    uniqueCounter++;
                }

                // Data is written next to the final name with a .part suffix. IsHiddenOrSystem
                // hides that suffix from directory listings.
                tempFilePath = uniqueFilePath + ".part";

                // An accepting ack with offset zero tells the viewer to start sending chunks.
                var accept = MessageSerializer.CreateFileAck(transferId, 0, true, "");
                await channel.SendFrameAsync(accept, ct).ConfigureAwait(false);

                received = 0;
                string computedSha256 = "";
                using (IncrementalHash sha256Hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Chunk offsets are not used; chunks are appended in the order they
                        // arrive, and the hash covers the same bytes in the same order.
                        while (received < fileSize && !ct.IsCancellationRequested)
                        {
                            var frame = await channel.ReceiveFrameAsync(ct).ConfigureAwait(false);
                            // A frame of any other type, or a closed stream, ends the loop. That
                            // frame is consumed here and never reaches the session loop, and the
                            // short byte count then reports the transfer as incomplete.
                            if (frame == null || frame.Type != MessageType.FileChunk) break;

                            var (_, offset, isLast, chunk) = MessageSerializer.ParseFileChunk(frame.Payload);
                            if (chunk.Length > 0)
                            {
                                await fs.WriteAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                                sha256Hasher.AppendData(chunk);
                                received += chunk.Length;
                            }

                            // A last-chunk flag can end the loop early; the length comparison
                            // below still decides success.
                            if (isLast) break;
                        }
                    }
                    // Convert.ToHexString returns uppercase hex, which is why the comparison below
                    // ignores case.
                    computedSha256 = Convert.ToHexString(sha256Hasher.GetHashAndReset());
                }

                // A short or overlong transfer deletes the partial file, and the ack reports how
                // many bytes actually arrived.
                if (received != fileSize)
                {
                    try { if (File.Exists(tempFilePath)) File.Delete(tempFilePath); } catch { }
                    var incAck = MessageSerializer.CreateFileAck(transferId, received, false, "Dosya aktarımı eksik tamamlandı.");
                    await channel.SendFrameAsync(incAck, ct).ConfigureAwait(false);
                }
                else
                {
                    // Dosya Bütünlük Doğrulaması (SHA-256 Hash Integrity Check)
                    if (!string.IsNullOrWhiteSpace(expectedSha256) && 
                        !string.Equals(computedSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // A hash mismatch deletes the data; an empty expected hash skips this
                        // check entirely.
                        try { if (File.Exists(tempFilePath)) File.Delete(tempFilePath); } catch { }
                        StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] '{safeFileName}' SHA-256 bütünlük kontrolünden geçemedi!");
                        var shaErr = MessageSerializer.CreateFileAck(transferId, received, false, "SHA-256 dosya bütünlük doğrulaması başarısız.");
                        await channel.SendFrameAsync(shaErr, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // Bütünlük doğrulandı, geçici dosyayı asıl ismine taşı
                        if (File.Exists(tempFilePath))
                        {
                            // overwrite is false, so if the chosen name was taken during the
                            // transfer, Move throws and the catch deletes the temp file.
                            File.Move(tempFilePath, uniqueFilePath, overwrite: false);
                        }
                        var doneAck = MessageSerializer.CreateFileAck(transferId, fileSize, true, "");
                        await channel.SendFrameAsync(doneAck, ct).ConfigureAwait(false);
                        StatusMessage?.Invoke(this, $"Dosya güvenle kaydedildi: {Path.GetFileName(uniqueFilePath)} ({fileSize} bayt) -> {targetPath}");
                    }
                }
            }
            catch (Exception ex)
            {
                // tempFilePath is still null when the failure happened before a name was chosen;
                // File.Exists returns false for null, so nothing is deleted then.
                try
                {
                    if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
                }
                catch { }
                var errAck = MessageSerializer.CreateFileAck(transferId, received, false, ex.Message);
                await channel.SendFrameAsync(errAck, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Answers a directory listing request. "DRIVES" lists ready drives, a blank path or
        /// "DESKTOP" resolves to the host's desktop, and any other path must pass the browse guard.
        /// Every failure becomes an empty list that carries the error message.
        /// </summary>
        private async Task HandleFileListRequestAsync(NetworkStreamChannel channel, string path, CancellationToken ct)
        {
            try
            {
                var items = new System.Collections.Generic.List<RemoteFileItem>();
                string resolvedPath = path;

                // The DRIVES token is matched ignoring case, and the response always echoes it in
                // uppercase.
                if (path.Equals("DRIVES", StringComparison.OrdinalIgnoreCase))
                {
                    resolvedPath = "DRIVES";
                    var drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        try
                        {
                            if (drive.IsReady)
                            {
                                // Unlabeled volumes get a fixed label. Drives have no modification
                                // time, so the current local time is sent in its place.
                                string label = string.IsNullOrEmpty(drive.VolumeLabel) ? "Yerel Disk" : drive.VolumeLabel;
                                items.Add(new RemoteFileItem
                                {
                                    Name = $"{drive.Name} ({label})",
                                    FullPath = drive.RootDirectory.FullName,
                                    IsDirectory = true,
                                    Size = drive.TotalSize,
                                    ModifiedTime = DateTime.Now
                                });
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    // The desktop falls back to the user profile, then to "C:\\", when a folder
                    // lookup is empty or missing.
                    if (string.IsNullOrWhiteSpace(path) || path.Equals("DESKTOP", StringComparison.OrdinalIgnoreCase))
                    {
                        // İstemci masaüstü isteği: host kendi masaüstünü çözüyor
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                        {
                            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        }
                        if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                        {
                            desktop = "C:\\";
                        }
                        path = desktop;
                    }
                    else
                    {
                        // A denial is thrown rather than answered directly, so it reaches the
                        // single catch that sends an empty list with the reason.
                        if (!RemotePathGuard.TryValidateBrowseDirectory(path, out var resolved, out var denyReason))
                        {
                            StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Klasör listeleme reddedildi ({path}): {denyReason}");
                            throw new UnauthorizedAccessException(denyReason);
                        }
                        path = resolved!;
                    }

                    if (!Directory.Exists(path))
                    {
                        throw new DirectoryNotFoundException("Klasör bulunamadı: " + path);
                    }

                    var dirInfo = new DirectoryInfo(path);
                    // The full path of the listed folder is returned, so the viewer receives the
                    // path as resolved on the host.
                    resolvedPath = dirInfo.FullName;

                    // Folders come first and files after them, each group ordered by name.
                    var directories = dirInfo.GetDirectories().OrderBy(d => d.Name);
                    foreach (var dir in directories)
                    {
                        try
                        {
                            // An entry whose attributes cannot be read is skipped instead of
                            // failing the whole listing.
                            if (IsHiddenOrSystem(dir)) continue;
                            items.Add(new RemoteFileItem
                            {
                                Name = dir.Name,
                                FullPath = dir.FullName,
                                IsDirectory = true,
                                Size = 0,
                                ModifiedTime = dir.LastWriteTime
                            });
                        }
                        catch { }
                    }

                    var files = dirInfo.GetFiles().OrderBy(f => f.Name);
                    foreach (var f in files)
                    {
                        try
                        {
                            if (IsHiddenOrSystem(f)) continue;
                            items.Add(new RemoteFileItem
                            {
                                Name = f.Name,
                                FullPath = f.FullName,
                                IsDirectory = false,
                                Size = f.Length,
                                ModifiedTime = f.LastWriteTime
                            });
                        }
                        catch { }
                    }
                }

                var resp = MessageSerializer.CreateFileListResponse(resolvedPath, items, "");
                await channel.SendFrameAsync(resp, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error response echoes path, which may already have been replaced by the
                // desktop or the guard's resolved path.
                var err = MessageSerializer.CreateFileListResponse(path, new System.Collections.Generic.List<RemoteFileItem>(), ex.Message);
                await channel.SendFrameAsync(err, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true for anything that should not appear in a listing. Attribute-flagged items,
        /// several name prefixes, fixed system names and temporary suffixes are hidden, and so is
        /// any entry whose checks throw.
        /// </summary>
        private static bool IsHiddenOrSystem(FileSystemInfo info)
        {
            try
            {
                // 1. Özellik (Attribute) kontrolü
                if ((info.Attributes & FileAttributes.Hidden) != 0 || (info.Attributes & FileAttributes.System) != 0)
                    return true;

                // An empty or whitespace name is treated as hidden.
                string name = info.Name;
                if (string.IsNullOrWhiteSpace(name)) return true;

                // 2. Sistem prefix'leri ( $Recycle.Bin, $WinREAgent, ~$temp dosyaları )
                if (name.StartsWith("$", StringComparison.OrdinalIgnoreCase)) return true;
                // Catches names such as "~$Report.docx", which the "$" check misses because they
                // start with "~".
                if (name.StartsWith("~$", StringComparison.OrdinalIgnoreCase)) return true;
                // Dot-prefixed names are hidden even when their Hidden attribute is not set.
                if (name.StartsWith(".", StringComparison.OrdinalIgnoreCase)) return true;

                // 3. Belirli sistem dosya adları
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("Config.Msi", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("bootmgr", StringComparison.OrdinalIgnoreCase)) return true;

                // 4. Geçici dosya uzantıları
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
                // Hides this host's own in-progress uploads, which are written with the .part
                // suffix.
                if (name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return true;

                return false;
            }
            catch
            {
                // If attributes or the name cannot be read, the entry is hidden rather than shown.
                return true;
            }
        }

        /// <summary>
        /// Sends a host file to the viewer: guard check, existence check, a FileOffer with the
        /// size, then 64 KiB chunks. Empty files get a single empty final chunk.
        /// </summary>
        private async Task HandleFileDownloadRequestAsync(NetworkStreamChannel channel, string transferId, string remotePath, CancellationToken ct)
        {
            try
            {
                // Only the guard's resolved path is read; the requested path is kept just for the
                // status message.
                if (!RemotePathGuard.TryValidateDownloadFile(remotePath, out var safePath, out var denyReason))
                {
                    StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Dosya indirme reddedildi ({remotePath}): {denyReason}");
                    var denyM = MessageSerializer.CreateFileAck(transferId, 0, false, denyReason!);
                    await channel.SendFrameAsync(denyM, ct).ConfigureAwait(false);
                    return;
                }

                remotePath = safePath!;

                if (!File.Exists(remotePath))
                {
                    var errM = MessageSerializer.CreateFileAck(transferId, 0, false, "Dosya bulunamadı.");
                    await channel.SendFrameAsync(errM, ct).ConfigureAwait(false);
                    return;
                }

                var fileInfo = new FileInfo(remotePath);
                long fileSize = fileInfo.Length;
                string fileName = fileInfo.Name;

                // The offer carries no hash and no target directory, only the name and size.
                var offer = MessageSerializer.CreateFileOffer(transferId, fileName, fileSize, "", "");
                await channel.SendFrameAsync(offer, ct).ConfigureAwait(false);

                const int chunkSize = 65536;
                var buffer = new byte[chunkSize];
                long sentBytes = 0;

                using (var fs = new FileStream(remotePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    while (sentBytes < fileSize && !ct.IsCancellationRequested)
                    {
                        int bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                        if (bytesRead == 0) break;

                        // Each frame gets its own exact-size copy because the read buffer is
                        // reused on the next pass.
                        var chunk = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, bytesRead);
                        sentBytes += bytesRead;

                        bool isLast = sentBytes >= fileSize;
                        // Offsets are the start of each chunk. A 150,000-byte file goes out as
                        // chunks at 0 and 65,536 (65,536 bytes each), then 131,072 (18,928 bytes,
                        // marked last).
                        var chunkFrame = MessageSerializer.CreateFileChunk(transferId, sentBytes - bytesRead, chunk, isLast);
                        await channel.SendFrameAsync(chunkFrame, ct).ConfigureAwait(false);
                    }
                }

                // An empty file never enters the read loop, so this single empty chunk marked last
                // is what ends the transfer for the viewer.
                if (fileSize == 0)
                    await channel.SendFrameAsync(MessageSerializer.CreateFileChunk(transferId, 0, Array.Empty<byte>(), true), ct).ConfigureAwait(false);

                StatusMessage?.Invoke(this, $"Dosya istemciye başarıyla gönderildi: {fileName} ({fileSize} bayt)");
            }
            catch (Exception ex)
            {
                // Any failure, including one part-way through, is reported with offset zero.
                var errAck = MessageSerializer.CreateFileAck(transferId, 0, false, ex.Message);
                await channel.SendFrameAsync(errAck, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Performs create-folder, delete and rename on host paths, each validated by its own
        /// guard. Each reply carries only a success flag and a message.
        /// </summary>
        private async Task HandleFileActionRequestAsync(NetworkStreamChannel channel, FileActionType action, string path, string arg, CancellationToken ct)
        {
            try
            {
                switch (action)
                {
                    case FileActionType.CreateDirectory:
                        // The guard builds the new folder's full path from the parent path and the
                        // requested name.
                        if (!RemotePathGuard.TryValidateCreateDirectory(path, arg, out var cdPath, out var cdReason))
                        {
                            StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Klasör oluşturma engellendi ({path} / {arg}): {cdReason}");
                            var denyCd = MessageSerializer.CreateFileActionResponse(false, cdReason!);
                            await channel.SendFrameAsync(denyCd, ct).ConfigureAwait(false);
                            return;
                        }
                        // CreateDirectory also succeeds when the folder already exists.
                        Directory.CreateDirectory(cdPath!);
                        var respCd = MessageSerializer.CreateFileActionResponse(true, "Klasör başarıyla oluşturuldu.");
                        await channel.SendFrameAsync(respCd, ct).ConfigureAwait(false);
                        break;

                    case FileActionType.Delete:
                        // The guard's resolved path is the one deleted; the raw request appears
                        // only in the status message.
                        if (!RemotePathGuard.TryValidateDelete(path, out var delPath, out var delReason))
                        {
                            StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Silme işlemi engellendi ({path}): {delReason}");
                            var denyDel = MessageSerializer.CreateFileActionResponse(false, delReason!);
                            await channel.SendFrameAsync(denyDel, ct).ConfigureAwait(false);
                            return;
                        }

                        if (Directory.Exists(delPath!))
                        {
                            // Folders are deleted recursively, contents included.
                            Directory.Delete(delPath!, true);
                            var respDelDir = MessageSerializer.CreateFileActionResponse(true, "Klasör başarıyla silindi.");
                            await channel.SendFrameAsync(respDelDir, ct).ConfigureAwait(false);
                        }
                        else if (File.Exists(delPath!))
                        {
                            File.Delete(delPath!);
                            var respDelFile = MessageSerializer.CreateFileActionResponse(true, "Dosya başarıyla silindi.");
                            await channel.SendFrameAsync(respDelFile, ct).ConfigureAwait(false);
                        }
                        else
                        {
                            var respDelMissing = MessageSerializer.CreateFileActionResponse(false, "Öğe bulunamadı.");
                            await channel.SendFrameAsync(respDelMissing, ct).ConfigureAwait(false);
                        }
                        break;

                    case FileActionType.Rename:
                        // The guard turns the path and new name into resolved old and new full
                        // paths.
                        if (!RemotePathGuard.TryValidateRename(path, arg, out var oldPath, out var newPath, out var renReason))
                        {
                            StatusMessage?.Invoke(this, $"[Güvenlik Kalkanı] Yeniden adlandırma engellendi ({path} -> {arg}): {renReason}");
                            var denyRen = MessageSerializer.CreateFileActionResponse(false, renReason!);
                            await channel.SendFrameAsync(denyRen, ct).ConfigureAwait(false);
                            return;
                        }

                        // Files are checked before folders. File.Move with overwrite false throws
                        // when the new name is taken, and the catch reports that as a failure.
                        if (File.Exists(oldPath!))
                        {
                            File.Move(oldPath!, newPath!, false);
                            var respRenFile = MessageSerializer.CreateFileActionResponse(true, "Dosya yeniden adlandırıldı.");
                            await channel.SendFrameAsync(respRenFile, ct).ConfigureAwait(false);
                        }
                        else if (Directory.Exists(oldPath!))
                        {
                            Directory.Move(oldPath!, newPath!);
                            var respRenDir = MessageSerializer.CreateFileActionResponse(true, "Klasör yeniden adlandırıldı.");
                            await channel.SendFrameAsync(respRenDir, ct).ConfigureAwait(false);
                        }
                        else
                        {
                            var respRenMissing = MessageSerializer.CreateFileActionResponse(false, "Öğe bulunamadı.");
                            await channel.SendFrameAsync(respRenMissing, ct).ConfigureAwait(false);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                var errFinal = MessageSerializer.CreateFileActionResponse(false, ex.Message);
                await channel.SendFrameAsync(errFinal, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Drops records that are unlocked and idle beyond the failure window. With forceTrim, it
        /// also halves the table when it is still at the cap.
        /// </summary>
        private static void EvictExpiredPinAttempts(DateTime nowUtc, bool forceTrim = false)
        {
            // ConcurrentDictionary allows removing entries while it is being enumerated, so
            // entries are deleted inside the loop.
            foreach (var kv in _failedPinAttempts)
            {
                // Same test that restarts a failure count; a locked record is never removed by
                // this first pass.
                if (kv.Value.LockedUntilUtc <= nowUtc && (nowUtc - kv.Value.LastAttemptUtc) > PinFailureWindow)
                {
                    _failedPinAttempts.TryRemove(kv.Key, out _);
                }
            }

            // The forced trim only runs when expiry alone did not bring the table below the cap.
            if (forceTrim && _failedPinAttempts.Count >= MaxTrackedFailedIps)
            {
                // Removes the half with the oldest last attempt, locked records included. At 4096
                // entries that removes 2048.
                foreach (var kv in _failedPinAttempts
                    .OrderBy(x => x.Value.LastAttemptUtc)
                    .Take(_failedPinAttempts.Count / 2))
                {
                    _failedPinAttempts.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// Checks the client address against a list of exact addresses, trailing wildcards,
        /// trailing-dot prefixes and CIDR ranges. The first match admits the client, and entries
        /// matching none of these forms are skipped.
        /// </summary>
        private static bool IsIpAllowedByList(string clientIp, string allowedIpList)
        {
            // An empty or unparseable client address never matches, so with a non-empty list such
            // a client is refused.
            if (string.IsNullOrWhiteSpace(clientIp)) return false;
            if (!IPAddress.TryParse(clientIp, out var parsedClientIp))
            {
                return false;
            }

            if (parsedClientIp.IsIPv4MappedToIPv6)
            {
                parsedClientIp = parsedClientIp.MapToIPv4();
            }

            var clientIpStr = parsedClientIp.ToString();
            // Entries may be separated by commas, semicolons or spaces, in any mix.
            string[] patterns = allowedIpList.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawPattern in patterns)
            {
                string pattern = rawPattern.Trim();
                if (string.IsNullOrEmpty(pattern)) continue;

                // An entry that parses as an address is compared exactly and is never treated as a
                // prefix.
                if (IPAddress.TryParse(pattern, out var parsedPattern))
                {
                    if (parsedPattern.IsIPv4MappedToIPv6)
                    {
                        parsedPattern = parsedPattern.MapToIPv4();
                    }

                    if (parsedClientIp.Equals(parsedPattern))
                        return true;

                    continue;
                }

                // "192.168.1.*" becomes the prefix "192.168.1.". Keeping the dot means "10.1.*"
                // matches 10.1.x.x but not 10.10.x.x.
                if (pattern.EndsWith(".*", StringComparison.Ordinal))
                {
                    // Slicing off only the final character keeps the trailing dot in the prefix.
                    string prefix = pattern[..^1]; // "192.168.1."
                    if (clientIpStr.StartsWith(prefix, StringComparison.Ordinal))
                        return true;
                }
                else if (pattern.EndsWith('.'))
                {
                    // A bare prefix such as "10.0." is matched as plain text against the start of
                    // the normalized client address.
                    if (clientIpStr.StartsWith(pattern, StringComparison.Ordinal))
                        return true;
                }
                else if (pattern.Contains('/'))
                {
                    int slashIdx = pattern.IndexOf('/');
                    if (slashIdx > 0
                        && IPAddress.TryParse(pattern[..slashIdx], out var networkAddress)
                        && int.TryParse(pattern[(slashIdx + 1)..], out var prefixLength))
                    {
                        if (networkAddress.IsIPv4MappedToIPv6)
                        {
                            networkAddress = networkAddress.MapToIPv4();
                        }

                        // An IPv4 network never matches an IPv6 client or the reverse, and prefix
                        // lengths outside 0 to 32 (IPv4) or 0 to 128 (IPv6) are ignored.
                        if (networkAddress.AddressFamily == parsedClientIp.AddressFamily)
                        {
                            int maxPrefixLength = networkAddress.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
                            if (prefixLength >= 0 && prefixLength <= maxPrefixLength)
                            {
                                // IPNetwork.Contains compares only the leading prefix-length bits
                                // of the client address.
                                var ipNetwork = new IPNetwork(networkAddress, prefixLength);
                                if (ipNetwork.Contains(parsedClientIp))
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Disposing is the same as Stop. The static failed-PIN table is left intact for other
        /// instances.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
