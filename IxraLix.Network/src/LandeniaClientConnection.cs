/*
 * Runs the client side of a session with a remote device. It resolves the target through a
 * SignalingClient, opens TCP, and wraps the socket in TLS checked against a host pin store. It
 * then sends HELLO and a SessionOffer and waits for the accept or reject decision. After an
 * accept, a receive loop and a ping loop share one cancellation token. The receive loop turns
 * incoming frames into events such as video, audio, clipboard, monitor list and ping. It also
 * completes the pending TaskCompletionSource fields and download state that the file request
 * methods set up. ConnectAsync must succeed before any send or request method does anything, and
 * Disconnect tears everything down once under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IxraLix.Protocol;

namespace IxraLix.Network;

/// <summary>
/// Dispose only calls Disconnect, so disposing an instance whose handshake never reached
/// SessionAccept does nothing; ConnectAsync cleans up its own failures.
/// </summary>
public class LandeniaClientConnection : IDisposable
{
  /// <summary>
  /// Stays null until TCP connects, and is reset to null when the connection fails or ends.
  /// </summary>
  private System.Net.Sockets.TcpClient? _tcpClient;
  /// <summary>
  /// Set only after TLS succeeds and set back to null in Disconnect; both loops and every send
  /// method test it before use.
  /// </summary>
  private NetworkStreamChannel? _channel;

  /// <summary>
  /// Created just before the handshake frames are sent; its token is shared by the handshake, the
  /// receive loop and the ping loop, and Disconnect cancels it.
  /// </summary>
  private System.Threading.CancellationTokenSource? _cts;
  private System.Threading.Tasks.Task? _receiveTask;
  private System.Threading.Tasks.Task? _pingTask;
  private readonly SignalingClient _signaling;
  /// <summary>
  /// Only Disconnect takes this lock, so the receive loop, the caller and Dispose cannot run the
  /// teardown at the same time.
  /// </summary>
  private readonly object _lock = new();
  /// <summary>
  /// Becomes true only after SessionAccept; the send methods quietly return while it is false, and
  /// Disconnect uses it as its run-once guard.
  /// </summary>
  private bool _isConnected;
  private string _myDeviceId = "";
  private string _myDeviceName = "";
  private string _targetDeviceId = "";

  /// <summary>
  /// Holds 32 hex characters (Guid "N" format) after a successful handshake; Disconnect clears it
  /// so the end of the connection is logged only once.
  /// </summary>
  private string? _sessionId;
  public string TargetAddress { get; private set; } = "";
  public Security.TrustedHostPinStore PinStore { get; set; } = Security.TrustedHostPinStore.Default;
  public bool IsConnected => _isConnected;
  public IxraLix.Protocol.Permissions GrantedPermissions { get; private set; }
  /// <summary>
  /// When set, even a certificate that passes the system chain checks goes through the pin store
  /// comparison.
  /// </summary>
  public string? ExpectedPublicKeyPin { get; set; }

  // Dosya transferi TCS'leri
  private TaskCompletionSource<(string CurrentPath, string Error, List<RemoteFileItem> Items)>? _fileListTcs;
  /// <summary>
  /// Only one list request and one action request can be pending at a time; a new request replaces
  /// the field, and a response completes whichever source is current.
  /// </summary>
  private TaskCompletionSource<(bool Success, string ErrorMessage)>? _fileActionTcs;

  // Uzak dosya indirme TCS'leri ve aktif dosya akışı yöneticisi
  private TaskCompletionSource<bool>? _downloadDoneTcs;
  /// <summary>
  /// The download fields are filled by DownloadFileFromRemoteAsync and then read and written by the
  /// FileOffer and FileChunk cases of the receive loop.
  /// </summary>
  private FileStream? _activeDownloadStream;
  private string? _activeDownloadTempPath;
  private string? _activeDownloadFinalPath;
  /// <summary>
  /// Taken from the totalBytes value of each FileOffer and passed to the progress callback as the
  /// second argument.
  /// </summary>
  private long _activeDownloadTotal;
  private long _activeDownloadReceived;
  private Action<long, long>? _activeDownloadProgress;

  public event EventHandler<VideoFrameEventArgs>? VideoFrameReceived;
  public event EventHandler<long>? PingUpdated;
  public event EventHandler<string>? ClipboardReceived;
  public event EventHandler<string[]>? MonitorListReceived;
  public event EventHandler<byte[]>? AudioFrameReceived;
  public event EventHandler<string>? Disconnected;
  /// <summary>
  /// Raised from inside the TLS validation callback, so handlers run during the handshake, before
  /// ConnectAsync throws.
  /// </summary>
  public event EventHandler<(string DeviceId, string ExpectedPin, string ActualPin)>? CertificatePinMismatch;

  public LandeniaClientConnection(SignalingClient? signaling = null)
  {
    _signaling = signaling ?? new SignalingClient(null);
  }

  /// <summary>
  /// Steps run in a fixed order: resolve, TCP connect, TLS, HELLO, SessionOffer, then wait for the
  /// decision. Each failure disposes what was opened and throws a plain Exception whose message
  /// names the stage. Only after an accept are the pin, the permissions, the session id and the two
  /// loops set up.
  /// </summary>
  public async System.Threading.Tasks.Task ConnectAsync(string target, string myDeviceId, string myDeviceName, string pin, System.Threading.CancellationToken ct = default)
  {
    TargetAddress = target;

    // Signaling sunucusu üzerinden cihaz ID çözümleme
    var resolved = await _signaling.ResolveDeviceAsync(target, ct).ConfigureAwait(false);
    // Fails when resolution reports no success or returns an empty host; the resolver's own error
    // text is used if present, otherwise a message naming the target.
    if (!resolved.Success || string.IsNullOrEmpty(resolved.TargetHost))
    {
      throw new Exception(resolved.Error ?? "Hedef makine adresi çözülemedi veya bulunamadı: " + target);
    }

    var host = resolved.TargetHost;
    var port = resolved.Port;
    System.Console.WriteLine($"[LandeniaClientConnection] Connecting to Host='{host}', Port={port}");

    // TCP Bağlantısı
    _tcpClient = new System.Net.Sockets.TcpClient();
    try
    {
      // If the connect fails, the client is disposed and the field cleared before rethrowing, so
      // no half-open socket is kept.
      await _tcpClient.ConnectAsync(host, port, ct).ConfigureAwait(false);
    }
    catch
    {
      _tcpClient.Dispose();
      _tcpClient = null;
      throw;
    }

    // TLS doğrulama adımı: parmak izi sabitleme (TOFU / Certificate Pinning)
    System.IO.Stream networkStream = _tcpClient.GetStream();
    var pinKey = !string.IsNullOrWhiteSpace(resolved.DeviceId)
        ? Security.TrustedHostPinStore.NormalizeHostKey(resolved.DeviceId)
        : Security.TrustedHostPinStore.NormalizeHostKey($"{host}:{port}");

    // The certificate is trusted only after SessionAccept, so a handshake that is rejected or cut
    // off never records a new pin.
    X509Certificate2? pendingTofuCert = null;
    // Set inside the callback so the catch below can report the specific pin or certificate reason
    // instead of the generic handshake exception text.
    string? tlsPinFailureReason = null;

    try
    {
      var sslStream = new System.Net.Security.SslStream(
          networkStream,
          leaveInnerStreamOpen: false,
          userCertificateValidationCallback: (sender, certificate, chain, sslPolicyErrors) =>
          {
            if (certificate == null)
            {
              tlsPinFailureReason = "Hedef sunucu TLS sertifikası sunmadı.";
              return false;
            }

            // Eğer sertifika sistem güven zincirinde sorunsuz validate edilebildiyse ve özel bir pin zorlanmıyorsa kabul et
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None && string.IsNullOrWhiteSpace(ExpectedPublicKeyPin))
            {
              return true;
            }

            // Özel sertifika sabitlemesi (Pinning - TOFU) mantığı
            var status = PinStore.VerifyCertificate(pinKey, certificate, ExpectedPublicKeyPin, out var presentedPin, out var actualPinnedPin);
            // This point is also reached when the chain has errors and no pin is required, so the
            // pin store alone decides about certificates the system does not trust.
            switch (status)
            {
              case Security.PinVerificationStatus.ValidMatch:
                return true;
              case Security.PinVerificationStatus.NewPinLearned:
                // TOFU: Yeni cihaz; pin, el sıkışma başarılı olduktan sonra kaydedilir
                pendingTofuCert = new X509Certificate2(certificate);
                return true;
              case Security.PinVerificationStatus.PinMismatch:
                tlsPinFailureReason = $"[GÜVENLİK UYARISI] Hedef cihazın ({pinKey}) TLS açık anahtar parmak izi önceki oturumla eşleşmiyor! Olası Ortadaki Adam (MITM) saldırısı engellendi.";
                // The event carries the key, the stored pin (empty when none came back) and the
                // presented pin, and it runs synchronously before the handshake is refused.
                CertificatePinMismatch?.Invoke(this, (pinKey, actualPinnedPin ?? "", presentedPin));
                return false;
              default:
                tlsPinFailureReason = "Hedef cihazın TLS sertifikası geçersiz, süresi dolmuş veya anahtar gücü yetersiz.";
                return false;
            }
          });

      // For an IP literal the fixed name "IxraLix-Host" is sent as the TLS target name; host names
      // are passed unchanged.
      var targetName = System.Net.IPAddress.TryParse(host, out _) ? "IxraLix-Host" : host;
      // Only TLS 1.2 and 1.3 are offered, no client certificates are given, and revocation is not
      // checked.
      await sslStream.AuthenticateAsClientAsync(targetName, null, System.Security.Authentication.SslProtocols.Tls13 | System.Security.Authentication.SslProtocols.Tls12, checkCertificateRevocation: false).ConfigureAwait(false);
      networkStream = sslStream;
    }
    catch (Exception ex)
    {
      // Because leaveInnerStreamOpen is false, disposing the TcpClient here also ends the network
      // stream under the failed SslStream.
      pendingTofuCert?.Dispose();
      _tcpClient?.Dispose();
      _tcpClient = null;
      var finalReason = tlsPinFailureReason ?? ex.Message;
      throw new Exception($"Güvenli TLS 1.3 şifreli tünel kurulamadı: {finalReason}");
    }

    // From here on every frame goes through the TLS stream, not the raw socket.
    _channel = new NetworkStreamChannel(networkStream);

    _cts = new System.Threading.CancellationTokenSource();
    var token = _cts.Token;

    try
    {
      // İstemci → Sunucu: Önce HELLO
      var helloFrame = MessageSerializer.CreateHello("1.0.0", myDeviceId, myDeviceName);
      // HELLO must come before the SessionOffer; the offer carries the target string exactly as
      // the caller gave it, together with the pin.
      await _channel.SendFrameAsync(helloFrame, token).ConfigureAwait(false);

      // İstemci → Sunucu: SessionOffer
      var offerFrame = MessageSerializer.CreateSessionOffer(target, pin);
      await _channel.SendFrameAsync(offerFrame, token).ConfigureAwait(false);

      // Sunucu → İstemci: SessionDecision
      var decisionFrame = await _channel.ReceiveFrameAsync(token).ConfigureAwait(false);
      // A null frame means the stream closed before any decision arrived.
      if (decisionFrame == null)
        throw new Exception("Sunucudan yanıt alınamadı.");

      if (decisionFrame.Type == MessageType.SessionReject)
      {
        // A reject payload is parsed with the same decision parser, and only its reason text is
        // kept for the exception.
        var (_, _, reason) = MessageSerializer.ParseSessionDecision(decisionFrame.Payload);
        throw new Exception("Bağlantı isteği reddedildi: " + reason);
      }
      else if (decisionFrame.Type != MessageType.SessionAccept)
      {
        throw new Exception($"Beklenmeyen sunucu yanıtı: {decisionFrame.Type}");
      }

      // Başarılı handshake: TOFU sabitlemesini kaydet
      if (pendingTofuCert != null && !string.IsNullOrEmpty(pinKey))
      {
        // This is the only place a new pin is written, after the server has accepted the session.
        PinStore.TrustPin(pinKey, pendingTofuCert);
      }

      // The granted permissions come from the accept payload and are exposed through
      // GrantedPermissions.
      var (_, perms, _) = MessageSerializer.ParseSessionDecision(decisionFrame.Payload);
      GrantedPermissions = perms;
      _isConnected = true;
    }
    catch
    {
      // Reddedilen veya yarım kalan el sıkışması: Disconnect bağlı olmayan oturumu kapatmadığı için burada kapatılır
      _channel.Dispose();
      // _isConnected is still false on this path, so Disconnect would return at once; the channel,
      // socket and token source are released directly instead.
      _tcpClient?.Dispose();
      _cts.Dispose();
      _channel = null;
      _tcpClient = null;
      _cts = null;
      throw;
    }
    finally
    {
      // Runs on both accept and failure, after TrustPin has already used the copy.
      pendingTofuCert?.Dispose();
    }

    _sessionId = Guid.NewGuid().ToString("N");
    _myDeviceId = myDeviceId;
    _myDeviceName = myDeviceName;
    // Holds the raw target string, which may be a device id or an address; the file transfer logs
    // report it.
    _targetDeviceId = target;

    // Bağlantı Log'unu işle
    _signaling.LogConnectionStartAsync(_sessionId, myDeviceId, myDeviceName, 
        _tcpClient?.Client?.LocalEndPoint?.ToString() ?? "", target, resolved.Hostname, $"{host}:{port}", GrantedPermissions.ToString());

    // Both loops get the same token, so cancelling _cts in Disconnect stops both.
    _receiveTask = System.Threading.Tasks.Task.Run(() => ReceiveLoopAsync(token), token);
    _pingTask = System.Threading.Tasks.Task.Run(() => PingLoopAsync(token), token);
  }

  /// <summary>
  /// Reads frames until a null frame, cancellation or an exception, and hands each frame to an
  /// event or pending request. On every exit it closes any open download stream, calls Disconnect
  /// and raises Disconnected. An exception reports its own message; a closed stream or cancellation
  /// reports "Bağlantı kapandı.". Event handlers run on this loop's thread, so a slow handler
  /// delays every later frame.
  /// </summary>
  private async System.Threading.Tasks.Task ReceiveLoopAsync(System.Threading.CancellationToken token)
  {
    try
    {
      // The channel is copied to a local at the start of each pass, so a Disconnect clearing the
      // field ends the loop at the next check rather than in the middle of a read.
      while (!token.IsCancellationRequested && _channel is { } channel)
      {
        var frame = await channel.ReceiveFrameAsync(token).ConfigureAwait(false);
        if (frame == null)
          break;

        switch (frame.Type)
        {
          case MessageType.VideoFrame:
            {
              var (width, height, index, isKeyFrame, data) = MessageSerializer.ParseVideoFrame(frame.Payload);
              VideoFrameReceived?.Invoke(this, new VideoFrameEventArgs
              {
                Width = width,
                Height = height,
                FrameIndex = index,
                IsKeyFrame = isKeyFrame,
                Data = data
              });
            }
            break;
          case MessageType.Pong:
            {
              var timestamp = MessageSerializer.ParseTimestamp(frame.Payload);
              // The Pong echoes the timestamp that PingLoopAsync sent, so the gap is the round
              // trip in milliseconds; for example 1,000,045 − 1,000,000 gives 45. Negative results
              // are dropped.
              var ping = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestamp;
              if (ping >= 0) PingUpdated?.Invoke(this, ping);
            }
            break;
          case MessageType.ClipboardUpdate:
            {
              var text = MessageSerializer.ParseClipboardUpdate(frame.Payload);
              ClipboardReceived?.Invoke(this, text);
            }
            break;
          case MessageType.MonitorList:
            {
              var monitorNames = MessageSerializer.ParseMonitorList(frame.Payload);
              MonitorListReceived?.Invoke(this, monitorNames);
            }
            break;
          case MessageType.AudioFrame:
            {
              var (sampleRate, channels, data) = MessageSerializer.ParseAudioFrame(frame.Payload);
              // The sample rate and channel count are parsed but not passed on; subscribers get
              // only the raw audio bytes.
              AudioFrameReceived?.Invoke(this, data);
            }
            break;
          case MessageType.FileListResponse:
            {
              var (currentPath, error, items) = MessageSerializer.ParseFileListResponse(frame.Payload);
              // TrySetResult ignores a response that arrives after a timeout has already completed
              // the source, and a response with no pending request is dropped.
              _fileListTcs?.TrySetResult((currentPath, error, items));
            }
            break;
          case MessageType.FileActionResponse:
            {
              var (success, errorMessage) = MessageSerializer.ParseFileActionResponse(frame.Payload);
              _fileActionTcs?.TrySetResult((success, errorMessage));
            }
            break;
          case MessageType.FileOffer:
            {
              // Any FileOffer resets the byte counters; the transfer id, hash and sub-path are not
              // compared with the request.
              var (transferId, fileName, totalBytes, fileHash, targetSubPath) = MessageSerializer.ParseFileOfferEx(frame.Payload);
              _activeDownloadTotal = totalBytes;
              _activeDownloadReceived = 0;

              // İndirilen dosya hedef ise yerel diske doğrudan yazılmak üzere geçici bir .part dosyası aç
              if (_activeDownloadFinalPath != null)
              {
                try
                {
                  var destDir = System.IO.Path.GetDirectoryName(_activeDownloadFinalPath);
                  if (!string.IsNullOrEmpty(destDir) && !System.IO.Directory.Exists(destDir))
                  {
                    System.IO.Directory.CreateDirectory(destDir);
                  }
                  // For example, a destination of C:\Dl\a.txt is written to C:\Dl\a.txt.part;
                  // FileMode.Create empties any leftover .part file.
                  _activeDownloadTempPath = _activeDownloadFinalPath + ".part";
                  _activeDownloadStream?.Dispose();
                  _activeDownloadStream = new System.IO.FileStream(_activeDownloadTempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                }
                catch (Exception ex)
                {
                  // Yazma yolu açılamazsa indirme bu hatayla biter; akışın geri kalanı null akışa düşüp yutulur
                  _downloadDoneTcs?.TrySetException(ex);
                }
              }
            }
            break;
          case MessageType.FileChunk:
            {
              var (transferId, offset, isLastChunk, chunkData) = MessageSerializer.ParseFileChunk(frame.Payload);
              // Chunks that arrive with no open stream are discarded. The offset is not used, so
              // data is written in the order it arrives.
              if (_activeDownloadStream != null)
              {
                await _activeDownloadStream.WriteAsync(chunkData, 0, chunkData.Length).ConfigureAwait(false);
                _activeDownloadReceived += chunkData.Length;

                // The progress callback runs on the receive loop thread with (bytes so far, total
                // from the offer).
                _activeDownloadProgress?.Invoke(_activeDownloadReceived, _activeDownloadTotal);

                if (isLastChunk)
                {
                  await _activeDownloadStream.FlushAsync().ConfigureAwait(false);
                  _activeDownloadStream.Dispose();
                  _activeDownloadStream = null;

                  // The finished .part file replaces any file that already has the final name.
                  if (System.IO.File.Exists(_activeDownloadTempPath) && _activeDownloadFinalPath != null)
                  {
                    System.IO.File.Move(_activeDownloadTempPath, _activeDownloadFinalPath, true);
                  }
                  // Clearing the destination means a later FileOffer that was not requested opens
                  // no file.
                  _activeDownloadFinalPath = null;
                  _downloadDoneTcs?.TrySetResult(true);
                }
              }
            }
            break;
          case MessageType.FileAck:
            {
              var (transferId, receivedBytes, success, msg) = MessageSerializer.ParseFileAck(frame.Payload);
              // Only a failed acknowledgement affects the download; a successful one is ignored.
              if (!success)
              {
                _downloadDoneTcs?.TrySetException(new Exception(msg));
              }
            }
            break;
          case MessageType.Disconnect:
            // Disconnect cancels the token and clears _channel, so the loop ends at its next check
            // and then raises Disconnected.
            Disconnect();
            break;
        }
      }
    }
    catch (OperationCanceledException)
    {
      // Normal iptal
    }
    catch (Exception ex)
    {
      Disconnect();
      Disconnected?.Invoke(this, ex.Message);
      return;
    }
    finally
    {
      // Runs on every exit path, so an interrupted download never leaves its stream open.
      _activeDownloadStream?.Dispose();
      _activeDownloadStream = null;
    }

    Disconnect();
    Disconnected?.Invoke(this, "Bağlantı kapandı.");
  }

  /// <summary>
  /// 2 saniyede bir ping gönderir — RTT hesabı için
  /// </summary>
  private async System.Threading.Tasks.Task PingLoopAsync(System.Threading.CancellationToken token)
  {
    // A failed send or a cancellation ends only this loop; it never calls Disconnect itself.
    while (!token.IsCancellationRequested && _channel != null)
    {
      try
      {
        await System.Threading.Tasks.Task.Delay(2000, token).ConfigureAwait(false);
        // The Unix millisecond timestamp is what the Pong echoes back for the round-trip
        // calculation in the receive loop.
        var pingFrame = MessageSerializer.CreatePing(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await _channel.SendFrameAsync(pingFrame, token).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch
      {
        break;
      }
    }
  }

  /// <summary>
  /// The input, clipboard, security and monitor senders all follow one pattern: return quietly when
  /// there is no session, build a single frame, send it without a token, and swallow any send
  /// error.
  /// </summary>
  public async System.Threading.Tasks.Task SendMouseMoveAsync(double normX, double normY)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateMouseMove(normX, normY);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendMouseButtonAsync(byte button, bool isDown)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateMouseButton(button, isDown);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendMouseWheelAsync(int delta)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateMouseWheel(delta);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  /// <summary>
  /// isExtended defaults to false and is passed through to the keyboard frame.
  /// </summary>
  public async System.Threading.Tasks.Task SendKeyboardAsync(ushort vk, bool isDown, bool isExtended = false)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateKeyboard(vk, isDown, isExtended);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendTextAsync(string text)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateTextKey(text);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendClipboardAsync(string text)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateClipboardUpdate(text);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendSecurityActionAsync(SecurityActionType actionType)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateSecurityAction(actionType);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  public async System.Threading.Tasks.Task SendMonitorSelectAsync(int monitorIndex)
  {
    if (!_isConnected || _channel == null) return;
    try
    {
      var frame = MessageSerializer.CreateMonitorSelect(monitorIndex);
      await _channel.SendFrameAsync(frame).ConfigureAwait(false);
    }
    catch { }
  }

  /// <summary>
  /// Throws when there is no session or no file. It first hashes the whole file, then sends a
  /// FileOffer with an empty target sub-path, then streams 64 KiB chunks. For example, a
  /// 150,000-byte file goes out as chunks at offsets 0, 65,536 and 131,072, and the last one is
  /// 18,928 bytes with isLast set. A zero-byte file sends only the offer.
  /// </summary>
  public async System.Threading.Tasks.Task SendFileAsync(string filePath, System.Action<long, long>? onProgress = null, System.Threading.CancellationToken ct = default)
  {
    if (!_isConnected || _channel == null)
      throw new InvalidOperationException("Bağlantı aktif değil.");

    if (!System.IO.File.Exists(filePath))
      throw new System.IO.FileNotFoundException("Dosya bulunamadı", filePath);

    var fileInfo = new System.IO.FileInfo(filePath);
    var fileName = fileInfo.Name;
    var totalBytes = fileInfo.Length;
    var transferId = Guid.NewGuid().ToString("N");

    // SHA-256 Hesapla
    string fileHash;
    using (var sha256 = System.Security.Cryptography.SHA256.Create())
    using (var stream = System.IO.File.OpenRead(filePath))
    {
      // The digest is turned into an uppercase hex string for the offer.
      var hash = await sha256.ComputeHashAsync(stream, ct).ConfigureAwait(false);
      fileHash = Convert.ToHexString(hash);
    }

    var offerFrame = MessageSerializer.CreateFileOffer(transferId, fileName, totalBytes, fileHash, "");
    await _channel.SendFrameAsync(offerFrame, ct).ConfigureAwait(false);

    const int chunkSize = 65536;
    var buffer = new byte[chunkSize];
    long sent = 0;

    // The file is opened a second time for sending after the hash pass has closed its own stream.
    using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

    while (sent < totalBytes && !ct.IsCancellationRequested)
    {
      var read = await fs.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
      if (read == 0) break;

      // A right-sized copy is needed because the shared buffer is overwritten by the next read.
      var chunk = new byte[read];
      Buffer.BlockCopy(buffer, 0, chunk, 0, read);

      sent += read;
      var isLast = sent >= totalBytes;

      // sent - read is the start offset of this chunk.
      var chunkFrame = MessageSerializer.CreateFileChunk(transferId, sent - read, chunk, isLast);
      await _channel.SendFrameAsync(chunkFrame, ct).ConfigureAwait(false);

      onProgress?.Invoke(sent, totalBytes);
    }
    // On cancellation the method throws here, and the completed-transfer log is not written.
    ct.ThrowIfCancellationRequested();

    // Transfer log kaydı
    _signaling.LogFileTransferAsync(_myDeviceId, _myDeviceName, _targetDeviceId, "", fileName, totalBytes, "tamamlandi");
  }

  /// <summary>
  /// Sends a list request and waits up to 10 seconds for the receive loop to complete _fileListTcs.
  /// Timeouts and failures come back as the error string, but an exception from the send itself
  /// still propagates. The returned tuple orders its parts as (path, items, error), unlike the
  /// pending source, which holds (path, error, items).
  /// </summary>
  public async System.Threading.Tasks.Task<(string CurrentPath, List<RemoteFileItem> Items, string Error)> GetRemoteDirectoryAsync(string path, System.Threading.CancellationToken ct = default)
  {
    if (!_isConnected || _channel == null)
      return ("", new List<RemoteFileItem>(), "Bağlantı yok.");

    // RunContinuationsAsynchronously keeps this method's continuation from running inline on the
    // receive loop thread when the response completes the source.
    _fileListTcs = new System.Threading.Tasks.TaskCompletionSource<(string CurrentPath, string Error, List<RemoteFileItem> Items)>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    var request = MessageSerializer.CreateFileListRequest(path);
    await _channel.SendFrameAsync(request, ct).ConfigureAwait(false);

    using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
    cts.CancelAfter(TimeSpan.FromSeconds(10));
    // Caller cancellation and the 10-second limit both cancel the source, and both show up below
    // as the timeout message.
    cts.Token.Register(() => _fileListTcs.TrySetCanceled());

    try
    {
      var result = await _fileListTcs.Task.ConfigureAwait(false);
      return (result.CurrentPath, result.Items, result.Error);
    }
    catch (OperationCanceledException)
    {
      return (path, new List<RemoteFileItem>(), "Uzak klasör listesi zaman aşımına uğradı.");
    }
    catch (Exception ex)
    {
      return (path, new List<RemoteFileItem>(), ex.Message);
    }
  }

  /// <summary>
  /// Works like GetRemoteDirectoryAsync with _fileActionTcs: there is a 10-second limit, and
  /// failures come back as (false, message) rather than exceptions.
  /// </summary>
  public async System.Threading.Tasks.Task<(bool Success, string ErrorMessage)> SendFileActionAsync(FileActionType action, string path, string arg = "", System.Threading.CancellationToken ct = default)
  {
    if (!_isConnected || _channel == null)
      return (false, "Bağlantı yok.");

    _fileActionTcs = new System.Threading.Tasks.TaskCompletionSource<(bool Success, string ErrorMessage)>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    var request = MessageSerializer.CreateFileActionRequest(action, path, arg);
    await _channel.SendFrameAsync(request, ct).ConfigureAwait(false);

    using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
    cts.CancelAfter(TimeSpan.FromSeconds(10));
    cts.Token.Register(() => _fileActionTcs.TrySetCanceled());

    try
    {
      return await _fileActionTcs.Task.ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      return (false, "İşlem zaman aşımına uğradı.");
    }
    catch (Exception ex)
    {
      return (false, ex.Message);
    }
  }

  /// <summary>
  /// Karşı taraftaki (uzak) belirli bir klasör yoluna dosya yükler.
  /// </summary>
  public async System.Threading.Tasks.Task UploadFileToFolderAsync(string filePath, string remoteTargetDir, System.Action<long, long>? onProgress = null, System.Threading.CancellationToken ct = default)
  {
    // Unlike SendFileAsync, a missing session or file makes this method return quietly instead of
    // throwing.
    if (!_isConnected || _channel == null)
      return;
    if (!System.IO.File.Exists(filePath))
      return;

    var fileInfo = new System.IO.FileInfo(filePath);
    var fileName = fileInfo.Name;
    var totalBytes = fileInfo.Length;
    var transferId = Guid.NewGuid().ToString("N");

    string fileHash = "";
    using (var sha256 = System.Security.Cryptography.SHA256.Create())
    using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
    {
      var hash = await sha256.ComputeHashAsync(stream, ct).ConfigureAwait(false);
      fileHash = Convert.ToHexString(hash);
    }

    // Hedef klasöre dosyayı yazması için FileOffer frame gönder
    var offerFrame = MessageSerializer.CreateFileOffer(transferId, fileName, totalBytes, fileHash, remoteTargetDir);
    await _channel.SendFrameAsync(offerFrame, ct).ConfigureAwait(false);

    const int chunkSize = 65536;
    var buffer = new byte[chunkSize];
    long sent = 0;

    using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

    while (sent < totalBytes && !ct.IsCancellationRequested)
    {
      var read = await fs.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
      if (read == 0) break;

      var chunk = new byte[read];
      Buffer.BlockCopy(buffer, 0, chunk, 0, read);

      sent += read;
      var isLast = sent >= totalBytes;

      var chunkFrame = MessageSerializer.CreateFileChunk(transferId, sent - read, chunk, isLast);
      await _channel.SendFrameAsync(chunkFrame, ct).ConfigureAwait(false);

      onProgress?.Invoke(sent, totalBytes);
    }
    ct.ThrowIfCancellationRequested();

    _signaling.LogFileTransferAsync(_myDeviceId, _myDeviceName, _targetDeviceId, "", fileName, totalBytes, "tamamlandi");
  }

  /// <summary>
  /// Karşı taraftaki bir dosyayı indirir.
  /// </summary>
  public async System.Threading.Tasks.Task DownloadFileFromRemoteAsync(string remoteFilePath, string localDestinationDir, System.Action<long, long>? onProgress = null, System.Threading.CancellationToken ct = default)
  {
    if (!_isConnected || _channel == null)
      return;

    var transferId = Guid.NewGuid().ToString("N");
    var fileName = System.IO.Path.GetFileName(remoteFilePath);
    var finalPath = System.IO.Path.Combine(localDestinationDir, fileName);

    // Eğer aynı isimde dosya varsa çakışmayı önlemek için (1), (2) isimlendirmesi yap
    int counter = 1;
    var baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
    var ext = System.IO.Path.GetExtension(fileName);
    // For example, if a.txt exists the name becomes "a (1).txt", then "a (2).txt", and so on until
    // no file has that name.
    while (System.IO.File.Exists(finalPath))
    {
      finalPath = System.IO.Path.Combine(localDestinationDir, $"{baseName} ({counter}){ext}");
      counter++;
    }

    // The shared state is set before the request goes out, so the FileOffer handler sees it
    // however quickly the reply arrives.
    _activeDownloadFinalPath = finalPath;
    _activeDownloadProgress = onProgress;
    _downloadDoneTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    var request = MessageSerializer.CreateFileDownloadRequest(transferId, remoteFilePath);
    await _channel.SendFrameAsync(request, ct).ConfigureAwait(false);

    // The registration is disposed when the method exits, so a later cancellation of ct cannot
    // touch a newer download's source.
    using var registration = ct.Register(() => _downloadDoneTcs.TrySetCanceled());
    await _downloadDoneTcs.Task.ConfigureAwait(false);
  }

  /// <summary>
  /// Only the first call on a live connection does any work. It logs the session end, cancels both
  /// loops, fails a pending download, tries to tell the peer, and then disposes the channel, socket
  /// and token source. Pending list and action requests are not completed here; they end through
  /// their own timeouts.
  /// </summary>
  public void Disconnect()
  {
    lock (_lock)
    {
      if (!_isConnected)
        return;

      _isConnected = false;
      if (!string.IsNullOrEmpty(_sessionId))
      {
        _signaling.LogConnectionEndAsync(_sessionId);
        _sessionId = null;
      }
      _cts?.Cancel();
      // The IOException reaches whoever is awaiting DownloadFileFromRemoteAsync.
      _downloadDoneTcs?.TrySetException(new IOException("Bağlantı kapandı."));
      try
      {
        // The Disconnect frame is sent without a token because _cts is already cancelled;
        // Wait(500) caps the blocking at half a second, and any error is ignored.
        _channel?.SendFrameAsync(new ProtocolFrame { Type = MessageType.Disconnect, Channel = ProtocolChannel.Control }).Wait(500);
      }
      catch { }

      _channel?.Dispose();
      _tcpClient?.Dispose();
      _cts?.Dispose();

      _channel = null;
      _tcpClient = null;
      _cts = null;
    }
  }

  public void Dispose()
  {
    Disconnect();
  }
}
