// STAND-IN: a small replacement for the project's signaling web server, which is not part of
// this project and can't be had. It serves what SignalingClient (IxraLix.Network) calls under {base}/:
// register.php, heartbeat.php, resolve.php, log_transfer.php and log_connection.php, keeping
// the devices in memory. Written from the fields that SignalingClient sends and reads.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxraLix.Stubs;

public sealed class SignalingServer : IDisposable
{
    // A device counts as online while its status is "online" and it was seen this recently.
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);

    private sealed class Device
    {
        public string Id = "", BackupId = "", Token = "", Host = "", Name = "", Status = "online";
        public int Port;
        public DateTime LastSeenUtc;
    }

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Device> _devices = new();
    private readonly object _registerLock = new();

    /// <param name="prefix">Where to listen, e.g. "http://127.0.0.1:5080/".</param>
    public SignalingServer(string prefix)
    {
        _listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
    }

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = new SignalingServer(prefix);
        server.Start();
        Console.WriteLine($"Signaling stand-in listening on {prefix} (SignalingServerUrl: {prefix.TrimEnd('/')}). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        object answer;
        try
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync().ConfigureAwait(false);

            string endpoint = context.Request.Url!.AbsolutePath.Split('/').Last();
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var fields = doc.RootElement;
            answer = endpoint switch
            {
                "register.php" => Register(fields, context.Request.RemoteEndPoint.Address.ToString()),
                "heartbeat.php" => Heartbeat(fields, context.Request.RemoteEndPoint.Address.ToString()),
                "resolve.php" => Resolve(context.Request.QueryString["id"] ?? ""),
                "log_transfer.php" or "log_connection.php" => Log(endpoint, body),
                _ => new { success = false, error = "Unknown endpoint." }
            };
        }
        catch (Exception ex)
        {
            answer = new { success = false, error = ex.Message };
        }

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        context.Response.Close();
    }

    private object Register(JsonElement fields, string remoteHost)
    {
        string storedSid = Text(fields, "stored_sid").Replace(" ", "");
        Device device;
        lock (_registerLock)
        {
            string id = storedSid.Length >= 6 && storedSid.All(char.IsAsciiDigit) ? storedSid : NewId(9);
            device = _devices.GetOrAdd(id, _ => new Device { Id = id, BackupId = NewId(12) });
        }

        device.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        device.Name = Text(fields, "pc_name");
        Seen(device, fields, remoteHost, "online");
        return new { success = true, device_id = device.Id, yedekid = device.BackupId, token = device.Token };
    }

    private object Heartbeat(JsonElement fields, string remoteHost)
    {
        if (!_devices.TryGetValue(Text(fields, "device_id"), out var device) || device.Token != Text(fields, "token"))
            return new { success = false, error = "Invalid device or token." };

        Seen(device, fields, remoteHost, Text(fields, "status") == "offline" ? "offline" : "online");
        return new { success = true, device_id = device.Id, yedekid = device.BackupId };
    }

    private object Resolve(string id)
    {
        id = id.Replace(" ", "");
        var device = _devices.Values.FirstOrDefault(d => d.Id == id || d.BackupId == id);
        if (device == null)
            return new { success = false, error = $"Device {id} not found." };

        bool isOnline = device.Status == "online" && DateTime.UtcNow - device.LastSeenUtc < OnlineWindow;
        return new { success = true, status = device.Status, is_online = isOnline, target_host = device.Host, port = device.Port, hostname = device.Name };
    }

    private static object Log(string endpoint, string body)
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {endpoint}: {body}");
        return new { success = true };
    }

    private static void Seen(Device device, JsonElement fields, string remoteHost, string status)
    {
        device.Host = remoteHost;
        if (fields.TryGetProperty("listen_port", out var port) && port.TryGetInt32(out int p))
            device.Port = p;
        device.Status = status;
        device.LastSeenUtc = DateTime.UtcNow;
    }

    private string NewId(int digits)
    {
        string id;
        do
        {
            id = RandomNumberGenerator.GetInt32(1, 10).ToString();
            while (id.Length < digits)
                id += RandomNumberGenerator.GetInt32(0, 10);
        } while (_devices.Values.Any(d => d.Id == id || d.BackupId == id));
        return id;
    }

    private static string Text(JsonElement fields, string name)
    {
        return fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }
}
