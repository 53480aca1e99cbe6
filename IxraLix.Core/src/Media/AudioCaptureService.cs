using NAudio.Wave;

namespace IxraLix.Media;

/// <summary>
/// Loopback capture (WASAPI) of what the computer plays. Failures are reported through StatusChanged.
/// On other systems Start does nothing.
/// </summary>
public class AudioCaptureService : IDisposable
{
    private WasapiLoopbackCapture? _capture;

    public int SampleRate { get; private set; } = 48000;
    public int Channels { get; private set; } = 2;

    public event EventHandler<byte[]>? AudioCaptured;
    public event EventHandler<string>? StatusChanged;

    public void Start()
    {
        if (!OperatingSystem.IsWindows() || _capture != null) return;

        try
        {
            var capture = new WasapiLoopbackCapture();
            SampleRate = capture.WaveFormat.SampleRate;
            Channels = capture.WaveFormat.Channels;
            capture.DataAvailable += (_, e) =>
            {
                if (e.BytesRecorded > 0)
                    AudioCaptured?.Invoke(this, e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
            };
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null)
                    StatusChanged?.Invoke(this, "Ses yakalama durdu: " + e.Exception.Message);
            };
            _capture = capture;
            capture.StartRecording();
            StatusChanged?.Invoke(this, $"Ses yakalama başladı ({SampleRate} Hz, {Channels} kanal).");
        }
        catch (Exception ex)
        {
            Stop();
            StatusChanged?.Invoke(this, "Ses yakalama başlatılamadı: " + ex.Message);
        }
    }

    public void Stop()
    {
        var capture = _capture;
        _capture = null;
        if (capture == null) return;

        try
        {
            capture.StopRecording();
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, "Ses yakalama durdurulamadı: " + ex.Message);
        }
        finally
        {
            capture.Dispose();
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
