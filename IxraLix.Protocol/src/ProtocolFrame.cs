/*
 * Defines the wire frame: an 11-byte header holding payload length, message type, version, channel
 * and sequence, followed by the payload. ToByteArray writes a frame, and FromHeaderAndPayload
 * rebuilds one once the header and exactly that many payload bytes have been read.
 */
using System;

namespace IxraLix.Protocol;

/// <summary>
/// One entry of a remote directory listing, carried in file list responses.
/// </summary>
public class RemoteFileItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime ModifiedTime { get; set; }
}

public class ProtocolFrame
{
    public const byte CurrentProtocolVersion = 1;
    /// <summary>
    /// Largest payload FromHeaderAndPayload accepts: 52,428,800 bytes.
    /// </summary>
    public const int MaxPayloadSize = 50 * 1024 * 1024; // 50 MB

    public MessageType Type { get; set; }
    public byte Version { get; set; } = CurrentProtocolVersion;
    public ProtocolChannel Channel { get; set; }
    public uint Sequence { get; set; }
    public byte[] Payload { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Header bytes 0-3 hold the payload length, 4 the type, 5 the version, 6 the channel and 7-10
    /// the sequence, with both multi-byte fields little-endian. A 5-byte payload gives a 16-byte
    /// frame starting 05 00 00 00.
    /// </summary>
    public byte[] ToByteArray()
    {
        int length = Payload.Length;
        var frame = new byte[11 + length];

        // 4-byte length (little-endian)
        frame[0] = (byte)(length & 0xFF);
        frame[1] = (byte)((length >> 8) & 0xFF);
        frame[2] = (byte)((length >> 16) & 0xFF);
        frame[3] = (byte)((length >> 24) & 0xFF);

        frame[4] = (byte)Type;
        frame[5] = Version;
        frame[6] = (byte)Channel;

        // 4-byte sequence (little-endian)
        frame[7] = (byte)(Sequence & 0xFF);
        frame[8] = (byte)((Sequence >> 8) & 0xFF);
        frame[9] = (byte)((Sequence >> 16) & 0xFF);
        frame[10] = (byte)((Sequence >> 24) & 0xFF);

        if (length > 0)
        {
            Buffer.BlockCopy(Payload, 0, frame, 11, length);
        }

        return frame;
    }

    /// <summary>
    /// Rebuilds the length with shifts. A fourth byte of 0x80 or more sets the sign bit and makes
    /// the length negative, so it is rejected along with oversized lengths. The payload must match
    /// the length exactly and is stored as given, not copied.
    /// </summary>
    public static ProtocolFrame FromHeaderAndPayload(byte[] header11, byte[] payload)
    {
        if (header11 == null || header11.Length < 11) throw new ArgumentException("Header must be 11 bytes.");
        if (payload == null) throw new ArgumentNullException(nameof(payload));

        int length = header11[0] | (header11[1] << 8) | (header11[2] << 16) | (header11[3] << 24);
        if (length < 0 || length > MaxPayloadSize)
        {
            throw new System.IO.InvalidDataException($"Payload size {length} is outside allowed range [0, {MaxPayloadSize}].");
        }

        if (payload.Length != length)
        {
            throw new System.IO.InvalidDataException($"Header payload length {length} does not match payload buffer length {payload.Length}.");
        }

        return new ProtocolFrame
        {
            Type = (MessageType)header11[4],
            Version = header11[5],
            Channel = (ProtocolChannel)header11[6],
            Sequence = header11[7] | ((uint)header11[8] << 8) | ((uint)header11[9] << 16) | ((uint)header11[10] << 24),
            Payload = payload
        };
    }
}
