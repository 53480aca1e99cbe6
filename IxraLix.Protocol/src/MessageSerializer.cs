/*
 * Builds and decodes the payloads of protocol messages. Each Create method writes fields with a
 * BinaryWriter into a new ProtocolFrame tagged with a message type and a channel. The matching
 * Parse method reads the same fields back in the same order. Strings carry BinaryWriter's 7-bit
 * length prefix, and BinaryWriter fields are little-endian. Parsers first reject payloads shorter
 * than the smallest valid encoding, then send lengths, counts and strings through the bounded
 * readers, which throw InvalidDataException before reading past the buffer or beyond a per-field
 * limit. Fields have no tags, so a Create method and its Parse method must be changed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxraLix.Protocol;

public static class MessageSerializer
{
    /// <summary>
    /// Per-field decoding limits, in bytes or items. 64 * 1024 is 65,536 UTF-8 bytes, so a
    /// 65,536-byte metadata string passes and a 65,537-byte one is rejected.
    /// </summary>
    public const int MaxMetadataStringBytes = 64 * 1024;
    /// <summary>
    /// Clipboard text has its own larger limit of 4,194,304 UTF-8 bytes, applied only in
    /// ParseClipboardUpdate.
    /// </summary>
    public const int MaxClipboardBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Caps the PCM bytes in one audio frame at 8 MiB, below the 50 MiB general payload cap.
    /// </summary>
    public const int MaxAudioFrameBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Upper bound on entries in a file list response, checked before the list is allocated.
    /// </summary>
    public const int MaxFileListItems = 200_000;
    /// <summary>
    /// Upper bound on the number of monitor names in a monitor list.
    /// </summary>
    public const int MaxMonitorCount = 256;

    /// <summary>
    /// Reads an Int32 length prefix and then that many bytes, the layout the Create methods produce
    /// by writing an array's Length before the array. Checking that four bytes remain turns a
    /// truncated prefix into InvalidDataException. Checking the length against the remaining bytes
    /// guarantees that ReadBytes returns the full count. Example: with 10 bytes left after the
    /// prefix, a length of 12 throws even though it is under the limit.
    /// </summary>
    private static byte[] ReadBoundedBytes(BinaryReader r, MemoryStream ms, int maxAllowedBytes = ProtocolFrame.MaxPayloadSize)
    {
        if (ms.Length - ms.Position < 4)
        {
            throw new InvalidDataException("Truncated length header in binary frame.");
        }

        int length = r.ReadInt32();
        long remaining = ms.Length - ms.Position;
        if (length < 0 || length > maxAllowedBytes || length > remaining)
        {
            throw new InvalidDataException($"Invalid binary payload length: {length} (remaining: {remaining}, limit: {maxAllowedBytes}).");
        }

        // A zero length returns the shared empty array without reading.
        return length == 0 ? Array.Empty<byte>() : r.ReadBytes(length);
    }

    /// <summary>
    /// Reads an Int32 item count and rejects it unless the remaining bytes could hold that many
    /// items at their smallest encoded size. The cast to long keeps count * minBytesPerItem from
    /// overflowing int. For example, 200,000 items at 19 bytes each need 3,800,000 bytes left, so a
    /// short payload claiming that many fails here, before any allocation.
    /// </summary>
    private static int ReadBoundedCount(BinaryReader r, MemoryStream ms, int minBytesPerItem, int maxCount)
    {
        if (ms.Length - ms.Position < 4)
        {
            throw new InvalidDataException("Truncated collection count header in binary frame.");
        }

        int count = r.ReadInt32();
        long remaining = ms.Length - ms.Position;
        if (count < 0 || count > maxCount || (long)count * minBytesPerItem > remaining)
        {
            throw new InvalidDataException($"Invalid collection count: {count} (remaining: {remaining}, limit: {maxCount}).");
        }

        return count;
    }

    /// <summary>
    /// Works like BinaryReader.ReadString, but checks the 7-bit encoded byte length against the
    /// limit and against the bytes left before reading. The limit counts UTF-8 bytes, not
    /// characters, so it admits fewer characters when each takes several bytes. A length prefix cut
    /// off at the end of the buffer throws from Read7BitEncodedInt itself.
    /// </summary>
    private static string ReadBoundedString(BinaryReader r, MemoryStream ms, int maxUtf8Bytes = MaxMetadataStringBytes)
    {
        int length = r.Read7BitEncodedInt();
        long remaining = ms.Length - ms.Position;
        if (length < 0 || length > maxUtf8Bytes || length > remaining)
        {
            throw new InvalidDataException($"Invalid string length: {length} (remaining: {remaining}, limit: {maxUtf8Bytes}).");
        }

        if (length == 0)
        {
            return string.Empty;
        }

        var bytes = r.ReadBytes(length);
        // Invalid UTF-8 sequences become replacement characters under Encoding.UTF8 instead of
        // raising an error.
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Writes version, device id and device name as three length-prefixed strings, the order
    /// ParseHello reads them in. None may be null, because BinaryWriter.Write(string) rejects null.
    /// </summary>
    public static ProtocolFrame CreateHello(string version, string deviceId, string deviceName)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(version);
        bw.Write(deviceId);
        bw.Write(deviceName);

        return new ProtocolFrame
        {
            Type = MessageType.Hello,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Only a null payload is rejected up front; an empty or short array fails inside a string
    /// read. Tuple elements are evaluated left to right, which keeps the three reads in wire order.
    /// </summary>
    public static (string Version, string DeviceId, string DeviceName) ParseHello(byte[] payload)
    {
        if (payload == null) throw new InvalidDataException("Empty Hello payload.");

        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (
            ReadBoundedString(br, ms, MaxMetadataStringBytes),
            ReadBoundedString(br, ms, MaxMetadataStringBytes),
            ReadBoundedString(br, ms, MaxMetadataStringBytes)
        );
    }

    /// <summary>
    /// Writes the target device id and then the one-time PIN, as two length-prefixed strings on the
    /// control channel.
    /// </summary>
    public static ProtocolFrame CreateSessionOffer(string targetDeviceId, string oneTimePin)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(targetDeviceId);
        bw.Write(oneTimePin);

        return new ProtocolFrame
        {
            Type = MessageType.SessionOffer,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// The outcome appears twice: as the frame type, SessionAccept or SessionReject, and as the
    /// leading bool of the payload. The permission flags follow as one byte, then the reason
    /// string, which defaults to empty and must not be null.
    /// </summary>
    public static ProtocolFrame CreateSessionDecision(bool accepted, Permissions permissions, string reason = "")
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(accepted);
        bw.Write((byte)permissions);
        bw.Write(reason);

        return new ProtocolFrame
        {
            Type = accepted ? MessageType.SessionAccept : MessageType.SessionReject,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    public static (bool Accepted, Permissions Permissions, string Reason) ParseSessionDecision(byte[] payload)
    {
        // Three bytes is the smallest valid encoding: the bool byte, the permissions byte and the
        // one-byte prefix of an empty reason.
        if (payload == null || payload.Length < 3) throw new InvalidDataException("Invalid SessionDecision payload.");

        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        bool accepted = br.ReadBoolean();
        // The byte is cast without checking it against the defined flags, so bits above Audio pass
        // through to the caller.
        var permissions = (Permissions)br.ReadByte();
        string reason = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        return (accepted, permissions, reason);
    }

    /// <summary>
    /// Writes width, height and frame index as four-byte values, the key-frame flag as one byte,
    /// then the encoded data with an Int32 length prefix. The frame index also goes into the
    /// header's Sequence; no other creator here sets it.
    /// </summary>
    public static ProtocolFrame CreateVideoFrame(int width, int height, uint frameIndex, bool isKeyFrame, byte[] encodedData)
    {
        int capacity = 16 + encodedData.Length;
        using var ms = new MemoryStream(capacity);
        using var bw = new BinaryWriter(ms);
        bw.Write(width);
        bw.Write(height);
        bw.Write(frameIndex);
        bw.Write(isKeyFrame);
        bw.Write(encodedData.Length);
        bw.Write(encodedData);

        return new ProtocolFrame
        {
            Type = MessageType.VideoFrame,
            Channel = ProtocolChannel.Video,
            Sequence = frameIndex,
            Payload = ms.ToArray()
        };
    }

    public static (int Width, int Height, uint FrameIndex, bool IsKeyFrame, byte[] EncodedData) ParseVideoFrame(byte[] payload)
    {
        // Seventeen bytes is the fixed part before the data: 4 for width, 4 for height, 4 for the
        // index, 1 for the flag and 4 for the length.
        if (payload == null || payload.Length < 17) throw new InvalidDataException("Invalid VideoFrame payload.");

        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms);
        int width = br.ReadInt32();
        int height = br.ReadInt32();
        // Each dimension must be between 0 and 16384 inclusive, so a 0x0 frame passes.
        if (width < 0 || height < 0 || width > 16384 || height > 16384)
        {
            throw new InvalidDataException($"Invalid VideoFrame dimensions: {width}x{height}.");
        }
        uint idx = br.ReadUInt32();
        bool key = br.ReadBoolean();
        // Encoded data may be as large as the whole frame limit, and is also bounded by the bytes
        // actually present.
        byte[] data = ReadBoundedBytes(br, ms, ProtocolFrame.MaxPayloadSize);
        return (width, height, idx, key, data);
    }

    /// <summary>
    /// Every input event payload starts with a one-byte sub-type that tells the receiver which
    /// fields follow. Here the X and Y values follow as eight-byte doubles, 17 bytes in all.
    /// </summary>
    public static ProtocolFrame CreateMouseMove(double normX, double normY)
    {
        using var ms = new MemoryStream(1 + 8 + 8);
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)1); // sub-type: MouseMove
        bw.Write(normX);
        bw.Write(normY);

        return new ProtocolFrame
        {
            Type = MessageType.InputEvent,
            Channel = ProtocolChannel.Input,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Two bytes: sub-type 2 for press or 3 for release, then the button code.
    /// </summary>
    public static ProtocolFrame CreateMouseButton(byte button, bool isDown)
    {
        using var ms = new MemoryStream(3);
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)(isDown ? 2 : 3)); // sub-type: MouseDown=2, MouseUp=3
        bw.Write(button); // 0=Left, 1=Right, 2=Middle

        return new ProtocolFrame
        {
            Type = MessageType.InputEvent,
            Channel = ProtocolChannel.Input,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Four bytes: sub-type 4 or 5, the scan code as a little-endian ushort, then the extended-key
    /// flag as one byte.
    /// </summary>
    public static ProtocolFrame CreateKeyboard(ushort scanCode, bool isDown, bool isExtended = false)
    {
        using var ms = new MemoryStream(5);
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)(isDown ? 4 : 5)); // sub-type: KeyDown=4, KeyUp=5
        bw.Write(scanCode);
        bw.Write(isExtended);

        return new ProtocolFrame
        {
            Type = MessageType.InputEvent,
            Channel = ProtocolChannel.Input,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Five bytes: sub-type 6, then the delta as a signed Int32, so its sign is preserved.
    /// </summary>
    public static ProtocolFrame CreateMouseWheel(int delta)
    {
        using var ms = new MemoryStream(1 + 4);
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)6); // sub-type: MouseWheel
        bw.Write(delta);

        return new ProtocolFrame
        {
            Type = MessageType.InputEvent,
            Channel = ProtocolChannel.Input,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Sub-type 7 followed by the text as a length-prefixed UTF-8 string; text must not be null.
    /// </summary>
    public static ProtocolFrame CreateTextKey(string text)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write((byte)7); // sub-type: TextKey
        bw.Write(text);

        return new ProtocolFrame
        {
            Type = MessageType.InputEvent,
            Channel = ProtocolChannel.Input,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// The payload is only the length-prefixed text. Text whose UTF-8 form exceeds
    /// MaxClipboardBytes is encoded here but rejected by ParseClipboardUpdate.
    /// </summary>
    public static ProtocolFrame CreateClipboardUpdate(string text)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(text);

        return new ProtocolFrame
        {
            Type = MessageType.ClipboardUpdate,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static string ParseClipboardUpdate(byte[] payload)
    {
        // An empty string still encodes as one zero byte, so only a zero-length payload fails this
        // check.
        if (payload == null || payload.Length == 0) throw new InvalidDataException("Invalid ClipboardUpdate payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return ReadBoundedString(br, ms, MaxClipboardBytes);
    }

    /// <summary>
    /// Field order is transfer id, file name, size as Int64, hash string, then target directory. A
    /// null targetDir is written as empty, so frames built here always include the trailing string.
    /// </summary>
    public static ProtocolFrame CreateFileOffer(string transferId, string fileName, long fileSize, string sha256, string targetDir = "")
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(transferId);
        bw.Write(fileName);
        bw.Write(fileSize);
        bw.Write(sha256);
        bw.Write(targetDir ?? "");

        return new ProtocolFrame
        {
            Type = MessageType.FileOffer,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Drops the target directory from ParseFileOfferEx, for callers that need only the first four
    /// fields.
    /// </summary>
    public static (string TransferId, string FileName, long FileSize, string Sha256) ParseFileOffer(byte[] payload)
    {
        var res = ParseFileOfferEx(payload);
        return (res.TransferId, res.FileName, res.FileSize, res.Sha256);
    }

    public static (string TransferId, string FileName, long FileSize, string Sha256, string TargetDir) ParseFileOfferEx(byte[] payload)
    {
        // Eleven bytes covers the one-byte prefixes of three empty strings plus the eight-byte
        // size.
        if (payload == null || payload.Length < 11) throw new InvalidDataException("Invalid FileOffer payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        string transferId = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        string fileName = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        long fileSize = br.ReadInt64();
        if (fileSize < 0)
        {
            throw new InvalidDataException($"Invalid negative file size: {fileSize}.");
        }
        string sha256 = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        string targetDir = "";
        // The target directory is read only if bytes remain after the hash, so a payload that ends
        // there yields an empty string instead of an error.
        if (ms.Position < ms.Length)
        {
            targetDir = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        }
        return (transferId, fileName, fileSize, sha256, targetDir);
    }

    /// <summary>
    /// Order is transfer id, offset as Int64, last-chunk flag, then the data with an Int32 length
    /// prefix; transferId must not be null.
    /// </summary>
    public static ProtocolFrame CreateFileChunk(string transferId, long offset, byte[] data, bool isLast)
    {
        using var ms = new MemoryStream(24 + data.Length);
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(transferId);
        bw.Write(offset);
        bw.Write(isLast);
        bw.Write(data.Length);
        bw.Write(data);

        return new ProtocolFrame
        {
            Type = MessageType.FileChunk,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (string TransferId, long Offset, bool IsLast, byte[] Data) ParseFileChunk(byte[] payload)
    {
        // Fourteen bytes: an empty id's one-byte prefix, the eight-byte offset, the one-byte flag
        // and the four-byte data length.
        if (payload == null || payload.Length < 14) throw new InvalidDataException("Invalid FileChunk payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        string transferId = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        long offset = br.ReadInt64();
        if (offset < 0)
        {
            throw new InvalidDataException($"Invalid negative file chunk offset: {offset}.");
        }
        bool isLast = br.ReadBoolean();
        // Chunk data is bounded by the overall frame limit and by the bytes the payload actually
        // holds.
        byte[] data = ReadBoundedBytes(br, ms, ProtocolFrame.MaxPayloadSize);
        return (transferId, offset, isLast, data);
    }

    /// <summary>
    /// Writes transfer id, bytes received as Int64, success flag and error text, which defaults to
    /// empty. transferId and error must not be null.
    /// </summary>
    public static ProtocolFrame CreateFileAck(string transferId, long bytesReceived, bool success, string error = "")
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(transferId);
        bw.Write(bytesReceived);
        bw.Write(success);
        bw.Write(error);

        return new ProtocolFrame
        {
            Type = MessageType.FileAck,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (string TransferId, long BytesReceived, bool Success, string Error) ParseFileAck(byte[] payload)
    {
        // Eleven bytes: two empty-string prefixes, the eight-byte count and the flag. Tuple
        // elements are read left to right, matching the write order.
        if (payload == null || payload.Length < 11) throw new InvalidDataException("Invalid FileAck payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (
            ReadBoundedString(br, ms, MaxMetadataStringBytes),
            br.ReadInt64(),
            br.ReadBoolean(),
            ReadBoundedString(br, ms, MaxMetadataStringBytes)
        );
    }

    public static ProtocolFrame CreateFileListRequest(string path)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        // A null path is sent as empty; the payload is just this one string.
        bw.Write(path ?? "");

        return new ProtocolFrame
        {
            Type = MessageType.FileListRequest,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static string ParseFileListRequest(byte[] payload)
    {
        // An empty path still encodes as a single zero byte, so only a zero-length payload fails
        // here.
        if (payload == null || payload.Length == 0) throw new InvalidDataException("Invalid FileListRequest payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return ReadBoundedString(br, ms, MaxMetadataStringBytes);
    }

    /// <summary>
    /// Writes the current path and error first, then an Int32 item count, then each item's name,
    /// full path, directory flag, size and modified time. A null list is written as a count of
    /// zero, and null names or paths as empty strings. ModifiedTime goes through DateTime.ToBinary,
    /// which keeps the DateTimeKind with the ticks.
    /// </summary>
    public static ProtocolFrame CreateFileListResponse(string currentPath, List<RemoteFileItem> items, string error = "")
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(currentPath ?? "");
        bw.Write(error ?? "");
        bw.Write(items?.Count ?? 0);
        if (items != null)
        {
            foreach (var it in items)
            {
                bw.Write(it.Name ?? "");
                bw.Write(it.FullPath ?? "");
                bw.Write(it.IsDirectory);
                bw.Write(it.Size);
                bw.Write(it.ModifiedTime.ToBinary());
            }
        }

        return new ProtocolFrame
        {
            Type = MessageType.FileListResponse,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (string CurrentPath, string Error, List<RemoteFileItem> Items) ParseFileListResponse(byte[] payload)
    {
        // Six bytes: two empty-string prefixes plus the four-byte count.
        if (payload == null || payload.Length < 6) throw new InvalidDataException("Invalid FileListResponse payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        string currentPath = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        string error = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        // Nineteen bytes is the smallest item: two one-byte empty-string prefixes, one flag byte
        // and two eight-byte values. A count of 1,000 therefore needs at least 19,000 bytes left,
        // which also bounds the list capacity allocated next.
        int count = ReadBoundedCount(br, ms, minBytesPerItem: 19, maxCount: MaxFileListItems);
        var items = new List<RemoteFileItem>(count);
        for (int i = 0; i < count; i++)
        {
            // Initializer assignments run in written order, and that order must match the write
            // order in CreateFileListResponse.
            items.Add(new RemoteFileItem
            {
                Name = ReadBoundedString(br, ms, MaxMetadataStringBytes),
                FullPath = ReadBoundedString(br, ms, MaxMetadataStringBytes),
                IsDirectory = br.ReadBoolean(),
                Size = br.ReadInt64(),
                ModifiedTime = DateTime.FromBinary(br.ReadInt64())
            });
        }
        return (currentPath, error, items);
    }

    /// <summary>
    /// Transfer id, then remote path, each written as empty when null.
    /// </summary>
    public static ProtocolFrame CreateFileDownloadRequest(string transferId, string remotePath)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(transferId ?? "");
        bw.Write(remotePath ?? "");

        return new ProtocolFrame
        {
            Type = MessageType.FileDownloadRequest,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (string TransferId, string RemotePath) ParseFileDownloadRequest(byte[] payload)
    {
        // Two bytes are the one-byte prefixes of two empty strings.
        if (payload == null || payload.Length < 2) throw new InvalidDataException("Invalid FileDownloadRequest payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (ReadBoundedString(br, ms, MaxMetadataStringBytes), ReadBoundedString(br, ms, MaxMetadataStringBytes));
    }

    /// <summary>
    /// Action byte, then the path and an extra argument string, both written as empty when null.
    /// </summary>
    public static ProtocolFrame CreateFileActionRequest(FileActionType action, string path, string arg = "")
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write((byte)action);
        bw.Write(path ?? "");
        bw.Write(arg ?? "");

        return new ProtocolFrame
        {
            Type = MessageType.FileActionRequest,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (FileActionType Action, string Path, string Arg) ParseFileActionRequest(byte[] payload)
    {
        // Three bytes: the action byte plus two empty-string prefixes. The action byte is cast
        // without a range check, so values outside 0 to 3 reach the caller unchanged.
        if (payload == null || payload.Length < 3) throw new InvalidDataException("Invalid FileActionRequest payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (
            (FileActionType)br.ReadByte(),
            ReadBoundedString(br, ms, MaxMetadataStringBytes),
            ReadBoundedString(br, ms, MaxMetadataStringBytes)
        );
    }

    /// <summary>
    /// Success flag, then a message string, with null written as empty.
    /// </summary>
    public static ProtocolFrame CreateFileActionResponse(bool success, string message)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(success);
        bw.Write(message ?? "");

        return new ProtocolFrame
        {
            Type = MessageType.FileActionResponse,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (bool Success, string Message) ParseFileActionResponse(byte[] payload)
    {
        // Two bytes: the flag and an empty message's prefix.
        if (payload == null || payload.Length < 2) throw new InvalidDataException("Invalid FileActionResponse payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (br.ReadBoolean(), ReadBoundedString(br, ms, MaxMetadataStringBytes));
    }

    /// <summary>
    /// Ping and Pong share one layout, a single Int64 timestamp, and ParseTimestamp decodes both.
    /// </summary>
    public static ProtocolFrame CreatePing(long timestamp)
    {
        using var ms = new MemoryStream(8);
        using var bw = new BinaryWriter(ms);
        bw.Write(timestamp);

        return new ProtocolFrame
        {
            Type = MessageType.Ping,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Same eight-byte layout as CreatePing; only the message type differs.
    /// </summary>
    public static ProtocolFrame CreatePong(long timestamp)
    {
        using var ms = new MemoryStream(8);
        using var bw = new BinaryWriter(ms);
        bw.Write(timestamp);

        return new ProtocolFrame
        {
            Type = MessageType.Pong,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    /// <summary>
    /// Reads the first eight bytes as a little-endian Int64 and ignores any bytes after them.
    /// </summary>
    public static long ParseTimestamp(byte[] payload)
    {
        if (payload == null || payload.Length < 8) throw new InvalidDataException("Invalid Ping/Pong timestamp payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms);
        return br.ReadInt64();
    }

    /// <summary>
    /// The payload is just the action code as one byte, with no length prefix.
    /// </summary>
    public static ProtocolFrame CreateSecurityAction(SecurityActionType actionType)
    {
        return new ProtocolFrame
        {
            Type = MessageType.SecurityAction,
            Channel = ProtocolChannel.Control,
            Payload = new byte[] { (byte)actionType }
        };
    }

    public static SecurityActionType ParseSecurityAction(byte[] payload)
    {
        // A null or empty payload maps to None instead of throwing. Only the first byte is used,
        // and it is cast without a range check.
        if (payload == null || payload.Length == 0) return SecurityActionType.None;
        return (SecurityActionType)payload[0];
    }

    /// <summary>
    /// Writes sample rate and channel count as Int32 values, then the PCM bytes with an Int32
    /// length prefix. The defaults are 48,000 Hz and two channels, and the frame goes on the data
    /// channel.
    /// </summary>
    public static ProtocolFrame CreateAudioFrame(byte[] audioPcm, int sampleRate = 48000, int channels = 2)
    {
        using var ms = new MemoryStream(4 + 4 + 4 + audioPcm.Length);
        using var bw = new BinaryWriter(ms);
        bw.Write(sampleRate);
        bw.Write(channels);
        bw.Write(audioPcm.Length);
        bw.Write(audioPcm);

        return new ProtocolFrame
        {
            Type = MessageType.AudioFrame,
            Channel = ProtocolChannel.Data,
            Payload = ms.ToArray()
        };
    }

    public static (int SampleRate, int Channels, byte[] AudioPcm) ParseAudioFrame(byte[] payload)
    {
        // Twelve bytes: the rate, the channel count and the PCM length prefix.
        if (payload == null || payload.Length < 12) throw new InvalidDataException("Invalid AudioFrame payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms);
        int rate = br.ReadInt32();
        int channels = br.ReadInt32();
        // Only the PCM size is bounded; rate and channel count are returned as read.
        byte[] pcm = ReadBoundedBytes(br, ms, MaxAudioFrameBytes);
        return (rate, channels, pcm);
    }

    /// <summary>
    /// Writes the name count as an Int32, then each name as a length-prefixed string; names must
    /// not be null.
    /// </summary>
    public static ProtocolFrame CreateMonitorList(string[] monitorNames)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(monitorNames.Length);
        foreach (var name in monitorNames)
        {
            bw.Write(name);
        }

        return new ProtocolFrame
        {
            Type = MessageType.MonitorList,
            Channel = ProtocolChannel.Control,
            Payload = ms.ToArray()
        };
    }

    public static string[] ParseMonitorList(byte[] payload)
    {
        if (payload == null || payload.Length < 4) throw new InvalidDataException("Invalid MonitorList payload.");
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        // Each name needs at least its one-byte length prefix, so a count of 256 requires 256
        // bytes left.
        int count = ReadBoundedCount(br, ms, minBytesPerItem: 1, maxCount: MaxMonitorCount);
        string[] names = new string[count];
        for (int i = 0; i < count; i++)
        {
            names[i] = ReadBoundedString(br, ms, MaxMetadataStringBytes);
        }
        return names;
    }

    public static ProtocolFrame CreateMonitorSelect(int monitorIndex)
    {
        // BitConverter writes the index in the host's byte order as the payload's only four bytes,
        // and ParseMonitorSelect reads it back with BitConverter too.
        return new ProtocolFrame
        {
            Type = MessageType.MonitorSelect,
            Channel = ProtocolChannel.Control,
            Payload = BitConverter.GetBytes(monitorIndex)
        };
    }

    public static int ParseMonitorSelect(byte[] payload)
    {
        // A null or short payload yields -1 instead of an exception, so callers must check for -1.
        if (payload == null || payload.Length < 4) return -1;
        return BitConverter.ToInt32(payload, 0);
    }
}
