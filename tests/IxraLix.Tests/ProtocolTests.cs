/*
 * xUnit tests of the wire protocol. They split a ProtocolFrame into its 11-byte header and its
 * payload, and round-trip each MessageSerializer Create/Parse pair for session, control, media and
 * file messages. The bounds tests expect damaged payloads to raise InvalidDataException.
 * NetworkStreamChannel is run over in-memory streams, where a clean or cut-off end gives a null
 * frame but a corrupt length throws.
 */
using IxraLix.Network;
using IxraLix.Protocol;

namespace IxraLix.Tests;

public class ProtocolFrameTests
{
    [Fact]
    public void FrameSurvivesBytesRoundTrip()
    {
        // The sequence value is above int.MaxValue, so it checks that all 32 bits of the unsigned
        // field survive.
        var frame = new ProtocolFrame { Type = MessageType.VideoFrame, Channel = ProtocolChannel.Video, Sequence = 0xA1B2C3D4, Payload = [1, 2, 3, 4, 5] };

        byte[] bytes = frame.ToByteArray();
        // The first 11 bytes are the header and the rest is the payload.
        var back = ProtocolFrame.FromHeaderAndPayload(bytes[..11], bytes[11..]);

        // 11 header bytes plus 5 payload bytes give 16.
        Assert.Equal(16, bytes.Length);
        Assert.Equal(5, bytes[0]);
        Assert.Equal(MessageType.VideoFrame, back.Type);
        Assert.Equal(ProtocolFrame.CurrentProtocolVersion, back.Version);
        Assert.Equal(ProtocolChannel.Video, back.Channel);
        Assert.Equal(0xA1B2C3D4, back.Sequence);
        Assert.Equal(frame.Payload, back.Payload);
    }

    [Fact]
    public void FromHeaderAndPayloadChecksLengths()
    {
        // A header taken from a frame whose length field says 2.
        byte[] header = new ProtocolFrame { Payload = [9, 9] }.ToByteArray()[..11];

        // A header shorter than 11 bytes is an ArgumentException, while a payload shorter than the
        // declared length is InvalidDataException.
        Assert.Throws<ArgumentException>(() => ProtocolFrame.FromHeaderAndPayload(header[..10], [9, 9]));
        Assert.Throws<InvalidDataException>(() => ProtocolFrame.FromHeaderAndPayload(header, [9]));

        byte[] tooLong = (byte[])header.Clone();
        // Overwrites the length field with one byte more than MaxPayloadSize.
        BitConverter.GetBytes(ProtocolFrame.MaxPayloadSize + 1).CopyTo(tooLong, 0);
        Assert.Throws<InvalidDataException>(() => ProtocolFrame.FromHeaderAndPayload(tooLong, []));

        byte[] negative = (byte[])header.Clone();
        // A negative length is rejected just like an oversized one.
        BitConverter.GetBytes(-1).CopyTo(negative, 0);
        Assert.Throws<InvalidDataException>(() => ProtocolFrame.FromHeaderAndPayload(negative, []));
    }
}

public class MessageSerializerTests
{
    [Fact]
    public void SessionMessagesRoundTrip()
    {
        var hello = MessageSerializer.CreateHello("1.0.0", "123456789", "Ofis PC");
        Assert.Equal(("1.0.0", "123456789", "Ofis PC"), MessageSerializer.ParseHello(hello.Payload));

        // The bool decides the message type, SessionAccept or SessionReject, and the permissions
        // flags survive combined.
        var accept = MessageSerializer.CreateSessionDecision(true, Permissions.ViewOnly | Permissions.FileTransfer, "ok");
        Assert.Equal(MessageType.SessionAccept, accept.Type);
        Assert.Equal((true, Permissions.ViewOnly | Permissions.FileTransfer, "ok"), MessageSerializer.ParseSessionDecision(accept.Payload));

        var reject = MessageSerializer.CreateSessionDecision(false, Permissions.None, "hayır");
        Assert.Equal(MessageType.SessionReject, reject.Type);
        Assert.Equal("hayır", MessageSerializer.ParseSessionDecision(reject.Payload).Reason);

        var offer = MessageSerializer.CreateSessionOffer("987654321", "pin");
        // The offer payload holds two length-prefixed BinaryWriter strings, so BinaryReader can
        // read them directly.
        using var reader = new BinaryReader(new MemoryStream(offer.Payload));
        Assert.Equal(MessageType.SessionOffer, offer.Type);
        Assert.Equal(("987654321", "pin"), (reader.ReadString(), reader.ReadString()));
    }

    [Fact]
    public void ControlMessagesRoundTrip()
    {
        // Ping and pong share the same timestamp parser; the 13-digit value needs a 64-bit long.
        Assert.Equal(1234567890123L, MessageSerializer.ParseTimestamp(MessageSerializer.CreatePing(1234567890123L).Payload));
        var pong = MessageSerializer.CreatePong(42);
        Assert.Equal(MessageType.Pong, pong.Type);
        Assert.Equal(42, MessageSerializer.ParseTimestamp(pong.Payload));

        Assert.Equal("kopya ✓", MessageSerializer.ParseClipboardUpdate(MessageSerializer.CreateClipboardUpdate("kopya ✓").Payload));
        Assert.Equal(SecurityActionType.LockWorkStation, MessageSerializer.ParseSecurityAction(MessageSerializer.CreateSecurityAction(SecurityActionType.LockWorkStation).Payload));
        Assert.Equal(SecurityActionType.None, MessageSerializer.ParseSecurityAction([]));
        Assert.Equal(2, MessageSerializer.ParseMonitorSelect(MessageSerializer.CreateMonitorSelect(2).Payload));
        Assert.Equal(-1, MessageSerializer.ParseMonitorSelect([1]));
        Assert.Equal(["1: DISPLAY1", "2: DISPLAY2"], MessageSerializer.ParseMonitorList(MessageSerializer.CreateMonitorList(["1: DISPLAY1", "2: DISPLAY2"]).Payload));
    }

    [Fact]
    public void MediaMessagesRoundTrip()
    {
        var video = MessageSerializer.CreateVideoFrame(1920, 1080, 7, true, [0xFF, 0xD8, 0xFF]);
        // The frame index passed to CreateVideoFrame also becomes the frame's Sequence.
        Assert.Equal(7u, video.Sequence);
        var (w, h, index, key, data) = MessageSerializer.ParseVideoFrame(video.Payload);
        Assert.Equal((1920, 1080, 7u, true), (w, h, index, key));
        Assert.Equal([0xFF, 0xD8, 0xFF], data);

        // CreateAudioFrame takes the PCM bytes first, then the sample rate and the channel count.
        var (rate, channels, pcm) = MessageSerializer.ParseAudioFrame(MessageSerializer.CreateAudioFrame([1, 2, 3, 4], 44100, 1).Payload);
        Assert.Equal((44100, 1), (rate, channels));
        Assert.Equal([1, 2, 3, 4], pcm);
    }

    [Fact]
    public void FileMessagesRoundTrip()
    {
        Assert.Equal(("t1", "a.txt", 10L, "ABC", @"C:\Hedef"), MessageSerializer.ParseFileOfferEx(MessageSerializer.CreateFileOffer("t1", "a.txt", 10, "ABC", @"C:\Hedef").Payload));
        Assert.Equal(("t1", "a.txt", 10L, "ABC"), MessageSerializer.ParseFileOffer(MessageSerializer.CreateFileOffer("t1", "a.txt", 10, "ABC").Payload));

        var (id, offset, isLast, chunk) = MessageSerializer.ParseFileChunk(MessageSerializer.CreateFileChunk("t1", 65536, [7, 8], true).Payload);
        Assert.Equal(("t1", 65536L, true), (id, offset, isLast));
        Assert.Equal([7, 8], chunk);

        Assert.Equal(("t1", 5L, false, "hata"), MessageSerializer.ParseFileAck(MessageSerializer.CreateFileAck("t1", 5, false, "hata").Payload));
        Assert.Equal("/home", MessageSerializer.ParseFileListRequest(MessageSerializer.CreateFileListRequest("/home").Payload));
        Assert.Equal(("t2", "/x/y.bin"), MessageSerializer.ParseFileDownloadRequest(MessageSerializer.CreateFileDownloadRequest("t2", "/x/y.bin").Payload));
        Assert.Equal((FileActionType.Rename, "/x/a", "b"), MessageSerializer.ParseFileActionRequest(MessageSerializer.CreateFileActionRequest(FileActionType.Rename, "/x/a", "b").Payload));
        Assert.Equal((true, "tamam"), MessageSerializer.ParseFileActionResponse(MessageSerializer.CreateFileActionResponse(true, "tamam").Payload));

        var modified = new DateTime(2026, 5, 1, 10, 30, 0, DateTimeKind.Utc);
        var items = new List<RemoteFileItem> { new() { Name = "a.txt", FullPath = "/x/a.txt", Size = 12, ModifiedTime = modified }, new() { Name = "d", FullPath = "/x/d", IsDirectory = true } };
        var (path, error, back) = MessageSerializer.ParseFileListResponse(MessageSerializer.CreateFileListResponse("/x", items, "").Payload);
        Assert.Equal(("/x", ""), (path, error));
        Assert.Equal(2, back.Count);
        // DateTime equality compares ticks, so this checks the modified time is kept exactly.
        Assert.Equal(("a.txt", "/x/a.txt", false, 12L, modified), (back[0].Name, back[0].FullPath, back[0].IsDirectory, back[0].Size, back[0].ModifiedTime));
        Assert.True(back[1].IsDirectory);
    }

    [Fact]
    public void ParsingRejectsOutOfBoundsPayloads()
    {
        // A null payload must give InvalidDataException, not NullReferenceException.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseHello(null!));
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseSessionDecision([1]));
        // A width the parser treats as out of range is rejected even though the serializer wrote
        // it.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseVideoFrame(MessageSerializer.CreateVideoFrame(20000, 10, 1, false, [1]).Payload));
        // A negative file size and, on the next line, a negative chunk offset are both refused
        // when parsed.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseFileOfferEx(MessageSerializer.CreateFileOffer("t", "a", -1, "").Payload));
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseFileChunk(MessageSerializer.CreateFileChunk("t", -5, [1], true).Payload));
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseTimestamp([1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseClipboardUpdate([]));

        // A byte array length that claims more than the payload holds.
        byte[] video = MessageSerializer.CreateVideoFrame(10, 10, 1, false, [1, 2, 3]).Payload;
        // The test takes offset 13 as the data length field and makes it claim 1000 bytes when
        // only 3 follow.
        BitConverter.GetBytes(1000).CopyTo(video, 13);
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseVideoFrame(video));

        // An audio frame over its own limit.
        byte[] audio = new byte[12];
        // In this 12-byte payload the test takes offset 8 as the PCM length and sets it one byte
        // over MaxAudioFrameBytes.
        BitConverter.GetBytes(MessageSerializer.MaxAudioFrameBytes + 1).CopyTo(audio, 8);
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseAudioFrame(audio));

        // A string length past the end of the payload.
        byte[] hello = MessageSerializer.CreateHello("1.0", "id", "name").Payload;
        // Cutting the last two bytes leaves the final string's length prefix pointing past the
        // end.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseHello(hello[..^2]));

        // Collection counts over their limit or over what the payload can hold.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseMonitorList(BitConverter.GetBytes(MessageSerializer.MaxMonitorCount + 1)));
        // A count of 3 within the limit, but with no strings after it.
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseMonitorList(BitConverter.GetBytes(3)));
        byte[] list = MessageSerializer.CreateFileListResponse("/x", [new RemoteFileItem { Name = "a" }]).Payload;
        // The test takes offset 4 as the item count and raises it to 2 while only one item is
        // encoded.
        BitConverter.GetBytes(2).CopyTo(list, 4);
        Assert.Throws<InvalidDataException>(() => MessageSerializer.ParseFileListResponse(list));
    }
}

public class NetworkStreamChannelTests
{
    [Fact]
    public async Task SendsAndReceivesFramesOverAStream()
    {
        // The sender writes into this stream; the receiver reads a fresh copy from ToArray,
        // because the sender's stream position is at the end.
        var wire = new MemoryStream();
        var sender = new NetworkStreamChannel(wire);
        await sender.SendFrameAsync(MessageSerializer.CreateHello("1.0", "111222333", "A"));
        await sender.SendFrameAsync(MessageSerializer.CreatePing(99));
        await sender.SendFrameAsync(new ProtocolFrame { Type = MessageType.Disconnect });

        using var receiver = new NetworkStreamChannel(new MemoryStream(wire.ToArray()));
        var hello = await receiver.ReceiveFrameAsync();
        var ping = await receiver.ReceiveFrameAsync();
        var disconnect = await receiver.ReceiveFrameAsync();

        Assert.Equal("111222333", MessageSerializer.ParseHello(hello!.Payload).DeviceId);
        Assert.Equal(99, MessageSerializer.ParseTimestamp(ping!.Payload));
        Assert.Equal(MessageType.Disconnect, disconnect!.Type);
        // A frame sent with no payload comes back with an empty array, not null.
        Assert.Empty(disconnect.Payload);
        // A clean end of the stream gives null rather than an exception.
        Assert.Null(await receiver.ReceiveFrameAsync());
    }

    [Fact]
    public async Task StreamThatEndsEarlyOrLiesAboutLengthGivesNoFrame()
    {
        byte[] bytes = MessageSerializer.CreateHello("1.0", "111222333", "A").ToByteArray();

        // Five bytes is less than the 11-byte header, and the next case cuts 3 bytes off the
        // payload; both count as an early end and give null.
        using var midHeader = new NetworkStreamChannel(new MemoryStream(bytes[..5]));
        Assert.Null(await midHeader.ReceiveFrameAsync());

        using var midPayload = new NetworkStreamChannel(new MemoryStream(bytes[..^3]));
        Assert.Null(await midPayload.ReceiveFrameAsync());

        // A negative length is corrupt, not truncated, so it throws instead of returning null.
        BitConverter.GetBytes(-7).CopyTo(bytes, 0);
        using var badLength = new NetworkStreamChannel(new MemoryStream(bytes));
        await Assert.ThrowsAsync<InvalidDataException>(() => badLength.ReceiveFrameAsync());

        var disposed = new NetworkStreamChannel(new MemoryStream());
        disposed.Dispose();
        // After Dispose, sending throws ObjectDisposedException while receiving just gives null.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => disposed.SendFrameAsync(new ProtocolFrame()));
        Assert.Null(await disposed.ReceiveFrameAsync());
    }
}
