/*
 * Registers this device with a signaling web API, keeps it marked online with periodic heartbeats,
 * and turns a typed target (device ID, bare IPv4 address or host:port) into a host and port to
 * connect to. Every request goes through one shared static HttpClient. Registration, resolution
 * and logging walk a candidate list of base URLs, with the configured URL first and then built-in
 * defaults. The URL that answers register or resolve successfully becomes _apiBaseUrl, and
 * heartbeats use only that URL. Heartbeats do nothing until _currentDeviceId is set, and only a
 * successful RegisterAsync starts the heartbeat timer. The device auth token is shared state: it
 * is loaded from device_token.dat, replaced by register responses, saved back in protected form,
 * and sent with register and heartbeat calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using IxraLix.Core.Common;
using IxraLix.Security;

namespace IxraLix.Network;

/// <summary>
/// Result of ResolveDeviceAsync. The defaults describe an offline, unresolved device on port 6565,
/// so a failure result carries an empty TargetHost.
/// </summary>
public class ResolveResult
{
    public bool Success { get; set; }
    public string DeviceId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Status { get; set; } = "offline";
    public bool IsOnline { get; set; }
    public string TargetHost { get; set; } = "";
    public int Port { get; set; } = 6565;
    public string? Error { get; set; }
}

/// <summary>
/// Connects to the central signaling server to register and resolve device IDs.
/// Communicates with register.php, resolve.php, and heartbeat.php via REST API.
/// </summary>
public class SignalingClient
{
    // Ortak HttpClient — her yedek URL çağrısında yeni ev oluşturmak yerine Timeout paylaşılır.
    private static readonly HttpClientHandler _httpHandler = new HttpClientHandler
    {
        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
    };
    /// <summary>
    /// Shared by all instances. The 15 s timeout is the only limit for heartbeat and log posts.
    /// Register and resolve additionally cap each attempt at 8 s with linked tokens.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient(_httpHandler) { Timeout = TimeSpan.FromSeconds(15) };

    // Yedek URL listesi: otomatik fallback
    private static readonly string[] DefaultCandidateUrls = new[]
    {
        "https://signaling.example/api"
    };

    /// <summary>
    /// Raised with (device id, yedekid) after a successful registration and whenever a heartbeat
    /// reply carries a different ID. Awaits use ConfigureAwait(false) and heartbeats run on a timer
    /// callback, so handlers cannot assume any particular thread.
    /// </summary>
    public event Action<string, string>? DeviceIdUpdated;

    /// <summary>
    /// Empty means no ID yet. SendHeartbeatAsync and Stop's offline notice both check this first.
    /// </summary>
    private string _currentDeviceId = "";
    /// <summary>
    /// Overwritten by whichever candidate last answered register or resolve successfully.
    /// Heartbeats post only here, with no fallback to other candidates.
    /// </summary>
    private string _apiBaseUrl;
    /// <summary>
    /// Sent as stored_token on register and as token on heartbeat. It stays empty until it is
    /// loaded from file or returned by the server.
    /// </summary>
    private string _deviceAuthToken = ""; // register.php'den dönen güvenlik token'ı
    private System.Threading.Timer? _heartbeatTimer;
    /// <summary>
    /// Reported in heartbeats, and used as the port when a bare IP address is resolved locally.
    /// RegisterAsync updates it before any network call.
    /// </summary>
    private int _listenPort = 6565;

    public SignalingClient(string? apiBaseUrl = null)
    {
        // A null argument falls back to the configured signaling URL, and either value is
        // normalised by CleanUrl.
        _apiBaseUrl = CleanUrl(apiBaseUrl ?? Core.Configuration.SettingsService.Current.SignalingServerUrl);

        // Kaydedilmiş güvenlik token'ını al — DPAPI ile şifreli dosyadan oku
        try
        {
            // If the file is absent, the token stays empty. Any exception during reading or
            // rewriting is swallowed, and the token keeps whatever value it had reached.
            var tokenFile = System.IO.Path.Combine(AppPaths.BaseDataDirectory, "device_token.dat");
            if (System.IO.File.Exists(tokenFile))
            {
                var raw = System.IO.File.ReadAllText(tokenFile).Trim();
                // Eski düz metin dosyaları varsa okuyup DPAPI'ye göç ettir.
                bool wasPlain = !string.IsNullOrEmpty(raw) && !DpapiProtector.IsProtected(raw);
                _deviceAuthToken = DpapiProtector.UnprotectString(raw);
                if (wasPlain && !string.IsNullOrEmpty(_deviceAuthToken))
                {
                    System.IO.File.WriteAllText(tokenFile, DpapiProtector.ProtectString(_deviceAuthToken));
                }
            }
        }
        catch { }
    }

    private static string CleanUrl(string url)
    {
        string cleaned = (url ?? "").Trim().TrimEnd('/');
        
        // HTTPS dönüşümü zorunluluğu
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
            !cleaned.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = "https://" + cleaned.Substring(7);
        }

        // The check ignores case, so a URL already ending in "/API" is not extended again.
        if (!cleaned.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            cleaned += "/api";
        return cleaned;
    }

    /// <summary>
    /// Order matters because callers try candidates front to back. The configured URL comes first,
    /// and each default is appended only if it is not already present, compared case-insensitively.
    /// </summary>
    private List<string> GetCandidateUrls()
    {
        var list = new List<string>();
        if (!string.IsNullOrEmpty(_apiBaseUrl)) list.Add(_apiBaseUrl);

        foreach (var defaultUrl in DefaultCandidateUrls)
        {
            if (!list.Contains(defaultUrl, StringComparer.OrdinalIgnoreCase))
                list.Add(defaultUrl);
        }
        return list;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // REGISTER DEVICE
    // ─────────────────────────────────────────────────────────────────────────
    public async Task<string> RegisterAsync(int listenPort = 6565, CancellationToken ct = default)
    {
        // Stored before any request, so later heartbeats report this port even if registration
        // fails.
        _listenPort = listenPort;
        var hwFingerprint = DeviceIdentity.Current.HardwareFingerprint;
        var networkMac = DeviceIdentity.Current.NetworkMacAddress;
        var hostname = Environment.MachineName;
        var osVersion = GetFriendlyOsName();
        var localIp = GetLocalIpAddress();
        var storedSid = DeviceIdentity.Current.RawDeviceId;

        var payload = new
        {
            hw_fingerprint = hwFingerprint,
            network_mac = networkMac,
            stored_sid = storedSid,
            stored_token = _deviceAuthToken,
            // Admin paneli için fiziksel isimler:
            pc_name = hostname,
            os_version = osVersion,
            local_ip = localIp,
            listen_port = listenPort,
            app_version = "1.2.0"
        };

        // Serialised once and reused for every candidate. The StringContent is rebuilt per attempt
        // because each one is disposed by its using declaration.
        var json = JsonSerializer.Serialize(payload);

        var candidates = GetCandidateUrls();
        foreach (var candidateUrl in candidates)
        {
            try
            {
                // Caps each candidate at 8 s while still honouring the caller's token.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(8));

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{candidateUrl}/register.php", content, cts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var resString = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(resString);
                    var root = doc.RootElement;
                    // If "success" is not a JSON boolean, or "device_id" is missing on success,
                    // the parser throws. The bare catch below swallows that, and the next
                    // candidate is tried.
                    if (root.TryGetProperty("success", out var s) && s.GetBoolean())
                    {
                        var assignedId = root.GetProperty("device_id").GetString() ?? "";
                        var assignedYedekId = "";
                        if (root.TryGetProperty("yedekid", out var yElem) && yElem.ValueKind == JsonValueKind.String)
                            assignedYedekId = yElem.GetString() ?? "";

                        // The token is replaced only when the reply holds a string "token". A
                        // failed file write is ignored, so the new token still applies in memory
                        // for this run.
                        if (root.TryGetProperty("token", out var tokenElem) && tokenElem.ValueKind == JsonValueKind.String)
                        {
                            _deviceAuthToken = tokenElem.GetString() ?? "";
                            // Token dosyaya DPAPI ile şifreli kaydedilir.
                            try
                            {
                                var encrypted = DpapiProtector.ProtectString(_deviceAuthToken);
                                System.IO.File.WriteAllText(
                                    System.IO.Path.Combine(AppPaths.BaseDataDirectory, "device_token.dat"),
                                    encrypted);
                            }
                            catch { }
                        }
                        // A successful reply with an empty device_id falls through to the next
                        // candidate.
                        if (!string.IsNullOrEmpty(assignedId))
                        {
                            // The device ID is set before StartHeartbeat, because the first beat
                            // fires 2 s later and returns early while the ID is empty.
                            _apiBaseUrl = candidateUrl;
                            _currentDeviceId = assignedId;
                            DeviceIdentity.Current.SetServerAssignedId(assignedId, assignedYedekId);
                            DeviceIdUpdated?.Invoke(assignedId, assignedYedekId);
                            StartHeartbeat();
                            return assignedId;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation by the caller propagates. The 8 s per-attempt timeout also
                // raises OperationCanceledException, but ct is not cancelled then, so the bare
                // catch moves on to the next candidate.
                throw;
            }
            catch { }
        }

        // After every candidate fails, the raw local ID is adopted, which also enables manual
        // SendHeartbeatAsync calls, and the failure is then thrown.
        _currentDeviceId = DeviceIdentity.Current.RawDeviceId;
        throw new HttpRequestException("Merkezi sunucuya ulaşılamadı. Yerel mod aktif.");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // SEND HEARTBEAT (Keep device online & update IP endpoint)
    // ─────────────────────────────────────────────────────────────────────────
    public void StartHeartbeat()
    {
        // Disposing the previous timer keeps repeated registrations from stacking timers. The
        // first beat fires after 2 s, then every 15 s. A beat still in flight does not delay the
        // next one.
        _heartbeatTimer?.Dispose();
        // 15 saniyede bir nabız gönder
        _heartbeatTimer = new System.Threading.Timer(async _ => await SendHeartbeatAsync("online").ConfigureAwait(false), null,
            dueTime: TimeSpan.FromSeconds(2),
            period: TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// A single attempt against _apiBaseUrl with no cancellation token. Every failure is swallowed,
    /// so the timer callback never sees an exception.
    /// </summary>
    public async Task SendHeartbeatAsync(string status = "online")
    {
        // Nothing is sent until an ID exists, whether server-assigned or the fallback from
        // RegisterAsync.
        if (string.IsNullOrEmpty(_currentDeviceId)) return;
        try
        {
            var localIp = GetLocalIpAddress();

            var payload = new
            {
                device_id = _currentDeviceId,
                hw_fingerprint = DeviceIdentity.Current.HardwareFingerprint,
                token = _deviceAuthToken,
                local_ip = localIp,
                listen_port = _listenPort,
                status = status,
                os_version = GetFriendlyOsName(),
                memory_gb = 0,
                cpu_cores = 0
            };

            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"{_apiBaseUrl}/heartbeat.php", content).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var resJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(resJson);
                var root = doc.RootElement;

                if (root.TryGetProperty("success", out var s) && s.GetBoolean())
                {
                    // A missing or non-string value yields "". Only a non-empty ID that differs
                    // from the current one is adopted and announced, and yedekid is passed along
                    // even when empty.
                    var sid = root.TryGetProperty("device_id", out var devElem) && devElem.ValueKind == JsonValueKind.String ? devElem.GetString() ?? "" : "";
                    var yedekId = root.TryGetProperty("yedekid", out var yElem) && yElem.ValueKind == JsonValueKind.String ? yElem.GetString() ?? "" : "";

                    if (!string.IsNullOrEmpty(sid) && sid != _currentDeviceId)
                    {
                        _currentDeviceId = sid;
                        DeviceIdentity.Current.SetServerAssignedId(sid, yedekId);
                        DeviceIdUpdated?.Invoke(sid, yedekId);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Example: ProductName "Windows 10 Pro", CurrentBuild "22631" and DisplayVersion "23H2" give
    /// "Windows 11 Pro (23H2)". Registry values that are not strings read as null and skip that
    /// step.
    /// </summary>
    public static string GetFriendlyOsName()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Registry'den gerçek OS adını oku (Windows 10 vs 11 farkı)
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var productName = key.GetValue("ProductName") as string;
                    var displayVersion = key.GetValue("DisplayVersion") as string; // 21H2, 22H2, 23H2 vb.
                    var currentBuild = key.GetValue("CurrentBuild") as string;

                    if (!string.IsNullOrEmpty(productName))
                    {
                        // Windows 11 bazen "Windows 10" olarak kayıtlı gelebiliyor (build >= 22000 ise W11 düzelt)
                        if (int.TryParse(currentBuild, out int buildNum) && buildNum >= 22000 && productName.Contains("Windows 10"))
                            productName = productName.Replace("Windows 10", "Windows 11");

                        // DisplayVersion varsa iliştir: "Windows 11 Home (24H2)"
                        if (!string.IsNullOrEmpty(displayVersion))
                            return $"{productName} ({displayVersion})";
                        return productName;
                    }
                }
            }
        }
        catch { }

        // Yedek: Environment.OSVersion üzerinden build >= 22000'de Windows 11 düzelt
        try
        {
            // Reached off Windows, when the key or ProductName is missing, or after a registry
            // error. Example: build 19045 gives "Windows 10 (Build 19045)".
            var ver = Environment.OSVersion.Version;
            var os = ver.Build >= 22000 ? "Windows 11" : "Windows 10";
            return $"{os} (Build {ver.Build})";
        }
        catch
        {
            return Environment.OSVersion.ToString();
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // DİREKT RESOLVE: ID ile canlı hedef url/ip çözümler (Sihirli IP yerine)
    // ─────────────────────────────────────────────────────────────────────────
    public async Task<ResolveResult> ResolveDeviceAsync(string targetInput, CancellationToken ct = default)
    {
        // targetInput must not be null, because Trim is called on it directly.
        var input = targetInput.Trim();

        // 1. Doğrudan IP:Port veya Sadece ID desteği (Fallback)
        var cleanId = input.Replace(" ", "").Trim(); // Girilen boşlukları temizle
        // Every space is removed, so "12 345 678" is looked up as "12345678".
        if (string.IsNullOrEmpty(cleanId)) return new ResolveResult { Success = false, Error = "Cihaz ID boş olamaz." };

        // These shortcuts skip the server entirely and report the target online without any check.
        // A dotted string that parses as an IP address gets _listenPort as its port.
        if (cleanId.Contains(':'))
        {
            var parts = cleanId.Split(':');
            if (int.TryParse(parts[1], out int p))
                return new ResolveResult { Success = true, DeviceId = cleanId, Hostname = parts[0], IsOnline = true, TargetHost = parts[0], Port = p, Status = "online" };
        }
        else if (cleanId.Contains('.') && System.Net.IPAddress.TryParse(cleanId, out _))
            return new ResolveResult { Success = true, DeviceId = cleanId, Hostname = cleanId, IsOnline = true, TargetHost = cleanId, Port = _listenPort, Status = "online" };

        // 2. Web sunucusunda kayıtlı Device ID'yi çözümleme (resolve.php)
        var candidates = GetCandidateUrls();
        // The status code is not checked here: any reply with a parseable JSON body is used. An
        // empty or unparseable body moves on to the next URL.
        foreach (var url in candidates)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(8));

                var response = await _httpClient.GetAsync($"{url}/resolve.php?id={Uri.EscapeDataString(cleanId)}", cts.Token).ConfigureAwait(false);
                var resJson = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(resJson)) continue;

                JsonDocument doc;
                try { doc = JsonDocument.Parse(resJson); }
                catch { continue; }

                using (doc)
                {
                    var root = doc.RootElement;
                    // A definite "not found" style answer returns at once, without asking the
                    // remaining candidates. The message comes from "error" or the default text.
                    if (!root.TryGetProperty("success", out var s) || !s.GetBoolean())
                    {
                        var errMsg = root.TryGetProperty("error", out var eElem) ? eElem.GetString() ?? "Cihaz bulunamadı." : "Cihaz bulunamadı.";
                        return new ResolveResult { Success = false, Error = errMsg };
                    }

                    // This URL answered, so later heartbeats go here.
                    _apiBaseUrl = url; // Çalışan hedef
                    var status = root.TryGetProperty("status", out var stElem) ? stElem.GetString() ?? "offline" : "offline";
                    var isOnline = root.TryGetProperty("is_online", out var oElem) && oElem.GetBoolean();
                    var targetHost = root.TryGetProperty("target_host", out var tElem) ? tElem.GetString() ?? "" : "";
                    // A non-numeric "port" throws, the outer catch swallows it, and the next
                    // candidate is tried. A missing port means 6565.
                    var targetPort = root.TryGetProperty("port", out var pElem) ? pElem.GetInt32() : 6565;
                    var hostname = root.TryGetProperty("hostname", out var hElem) ? hElem.GetString() ?? "" : "";

                    // An offline device counts as failure but keeps the hostname for the message.
                    // TargetHost stays empty.
                    if (!isOnline)
                        return new ResolveResult { Success = false, DeviceId = cleanId, Hostname = hostname, Status = "offline", IsOnline = false, Error = $"Hedef cihaz ({cleanId} - {hostname}) şu anda çevrimdışı." };

                    return new ResolveResult { Success = true, DeviceId = cleanId, Hostname = hostname, Status = status, IsOnline = isOnline, TargetHost = targetHost, Port = targetPort };
                }
            }
            catch { }
        }

        // Reached only when every candidate threw or returned an empty or unparseable body.
        return new ResolveResult { Success = false, Error = "Merkezi web sunucusuna erişilemedi. Lütfen internet bağlantınızı veya sunucu erişimini kontrol edin." };
    }

    /// <summary>
    /// Returns null both on failure and on a success whose target_host is empty.
    /// </summary>
    public async Task<(string Ip, int Port)?> ResolveTargetAsync(string target, CancellationToken ct = default)
    {
        var res = await ResolveDeviceAsync(target, ct).ConfigureAwait(false);
        if (res.Success && !string.IsNullOrEmpty(res.TargetHost))
            return (res.TargetHost, res.Port);
        return null;
    }

    /// <summary>
    /// The timer is disposed first, so no later "online" beat follows the offline notice. The
    /// offline post is started but not awaited, and _currentDeviceId is kept.
    /// </summary>
    public void Stop()
    {
        try
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            if (!string.IsNullOrEmpty(_currentDeviceId))
                SendHeartbeatAsync("offline");
        }
        catch { }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // HELPER: Local IP
    // ─────────────────────────────────────────────────────────────────────────
    public static string GetLocalIpAddress()
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    var props = ni.GetIPProperties();
                    foreach (var ip in props.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(ip.Address))
                            return ip.Address.ToString();
                    }
                }
            }
        }
        catch { }
        return "127.0.0.1";
    }

    // ─────────────────────────────────────────────────────────────────────────
    // TRANSFER LOG: Kayıtlı dosya aktarımı log bildirimi
    // ─────────────────────────────────────────────────────────────────────────
    public async Task LogFileTransferAsync(string gonderenId, string gonderenAd, string aliciId, string aliciAd, string dosyaAdi, long dosyaBoyutu, string durum = "tamamlandi")
    {
        // Tries candidates in order until one returns a success status. Every error is swallowed,
        // and the shared 15 s timeout is the only limit on each attempt.
        try
        {
            string boyutFormat = FormatBytes(dosyaBoyutu);
            var payload = new
            {
                gonderen_id = gonderenId,
                gonderen_ad = gonderenAd,
                alici_id = aliciId,
                alici_ad = aliciAd,
                dosya_adi = dosyaAdi,
                dosya_boyutu = dosyaBoyutu,
                dosya_boyut_format = boyutFormat,
                durum = durum
            };

            var json = JsonSerializer.Serialize(payload);
            var candidates = GetCandidateUrls();
            foreach (var url in candidates)
            {
                try
                {
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{url}/log_transfer.php", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                        return;
                }
                catch { }
            }
        }
        catch { }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // CONNECTION LOG: Bağlantı başlangıç ve sonlanma log bildirimi
    // ─────────────────────────────────────────────────────────────────────────
    public async Task LogConnectionStartAsync(string oturumId, string baglananId, string baglananAd, string baglananIp, string hedefId, string hedefAd, string hedefIp, string izinler = "FullControl")
    {
        // Same candidate loop and silent failure as the transfer log, with action "start" and the
        // full session details.
        try
        {
            var payload = new
            {
                action = "start",
                oturum_id = oturumId,
                baglanan_id = baglananId,
                baglanan_ad = baglananAd,
                baglanan_ip = baglananIp,
                hedef_id = hedefId,
                hedef_ad = hedefAd,
                hedef_ip = hedefIp,
                izinler = izinler
            };

            var json = JsonSerializer.Serialize(payload);
            var candidates = GetCandidateUrls();
            foreach (var url in candidates)
            {
                try
                {
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{url}/log_connection.php", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                        return;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Sends only the session ID with action "end". It is matched to the start record through
    /// oturum_id.
    /// </summary>
    public async Task LogConnectionEndAsync(string oturumId)
    {
        try
        {
            var payload = new
            {
                action = "end",
                oturum_id = oturumId
            };

            var json = JsonSerializer.Serialize(payload);
            var candidates = GetCandidateUrls();
            foreach (var url in candidates)
            {
                try
                {
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{url}/log_connection.php", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                        return;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Example: 1536 gives
    /// "1.5 KB", and 5,000,000 gives "4.77 MB". Negative sizes never enter the loop and print in B.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double len = bytes;
        while (len >= 1024 && order < sizes.Length - 1) { order++; len /= 1024; }
        return $"{len:0.##} {sizes[order]}";
    }
}
