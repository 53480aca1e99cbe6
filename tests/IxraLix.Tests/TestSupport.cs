using System.Net;
using System.Net.Sockets;

// SettingsService.Current, DeviceIdentity.Current, the listener's lock-out table and the
// address book and block list caches are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraLix.Tests;

internal static class TestSupport
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ixralix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
