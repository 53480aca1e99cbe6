using System.Drawing;
using System.Drawing.Imaging;
using IxraLix.Core.Interfaces;

namespace IxraLix.Media;

/// <summary>
/// Captures the selected monitor with GDI+ and raises each frame as JPEG bytes.
/// On other systems Start does nothing and no frame is raised.
/// </summary>
public class DesktopCaptureService : IScreenCaptureService
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private volatile int _monitorIndex = -1;

    public bool IsRunning => _cts != null;
    public int Width { get; private set; }
    public int Height { get; private set; }

    public event EventHandler<byte[]>? FrameCaptured;

    /// <summary>Selects the monitor to capture by its index in MonitorManager.GetMonitors(); -1 is the primary monitor.</summary>
    public void SelectMonitor(int monitorIndex)
    {
        _monitorIndex = monitorIndex;
    }

    public void Start(int targetFps = 30, int quality = 75)
    {
        if (!OperatingSystem.IsWindows()) return;

        lock (_lock)
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            var interval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(targetFps, 1, 240));
            Task.Run(() => CaptureLoopAsync(interval, Math.Clamp(quality, 1, 100), token), token);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task CaptureLoopAsync(TimeSpan interval, int quality, CancellationToken token)
    {
        var jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);

        while (!token.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            try
            {
                var monitors = MonitorManager.GetMonitors();
                var monitor = _monitorIndex >= 0 && _monitorIndex < monitors.Count
                    ? monitors[_monitorIndex]
                    : monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
                if (monitor != null && monitor.Width > 0 && monitor.Height > 0)
                {
                    using var bitmap = new Bitmap(monitor.Width, monitor.Height, PixelFormat.Format24bppRgb);
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(monitor.X, monitor.Y, 0, 0, bitmap.Size, CopyPixelOperation.SourceCopy);
                    }

                    using var ms = new MemoryStream();
                    bitmap.Save(ms, jpegCodec, encoderParams);
                    Width = monitor.Width;
                    Height = monitor.Height;
                    FrameCaptured?.Invoke(this, ms.ToArray());
                }
            }
            catch
            {
                // The desktop can be unavailable for a moment (secure desktop, session switch): try again next frame.
            }

            var wait = interval - (DateTime.UtcNow - started);
            try
            {
                await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
