using System;

namespace IxraLix.Network;

/// <summary>
/// Represents a received or generated Video Frame buffer, coupled with its resolution and sequence information.
/// </summary>
public class VideoFrameEventArgs : EventArgs
{
    public int Width { get; set; }
    public int Height { get; set; }
    public uint FrameIndex { get; set; }
    public bool IsKeyFrame { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
