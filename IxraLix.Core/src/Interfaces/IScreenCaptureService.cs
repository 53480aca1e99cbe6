/*
 * Start takes a frame rate and quality, then FrameCaptured delivers frame bytes until Stop.
 */
namespace IxraLix.Core.Interfaces;

public interface IScreenCaptureService : IDisposable
{
    bool IsRunning { get; }
    int Width { get; }
    int Height { get; }
    void Start(int targetFps = 30, int quality = 75);
    void Stop();
    event EventHandler<byte[]>? FrameCaptured;
}
