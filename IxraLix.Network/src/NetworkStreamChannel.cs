using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxraLix.Protocol;

namespace IxraLix.Network;

/// <summary>
/// Reliable TCP communication with 'Length Prefixed Framing'.
/// Prevents TCP Fragmentation/Coalescing issues by exactly consuming the defined 11-byte header before reading payload.
/// </summary>
public class NetworkStreamChannel : IDisposable
{
    private const int HeaderSize = 11;
    private const int MaxPayloadLength = ProtocolFrame.MaxPayloadSize;

    private readonly Stream _stream;
    private bool _isDisposed = false;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

    public NetworkStreamChannel(Stream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    /// <summary>
    /// Seriyalize edip karşıya gönder.
    /// </summary>
    public async Task SendFrameAsync(ProtocolFrame frame, CancellationToken cancellationToken = default)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(NetworkStreamChannel));

        var data = frame.ToByteArray();
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Gelen paketlerin belli başlı sınırları kaçırmadan ayrıştırılmasını sağlar.
    /// TCP socket üzerinde akan byte array'i, paketin sonuna kadar eksiksiz olarak tamponlar (buffer) ve ProtocolFrame olarak döndürür.
    /// </summary>
    public async Task<ProtocolFrame?> ReceiveFrameAsync(CancellationToken cancellationToken = default)
    {
        if (_isDisposed) return null;

        // 1. Buffer for 11-byte header
        byte[] headerBuffer = new byte[HeaderSize];

        try
        {
            // Read exactly 11 bytes for header
            await _stream.ReadExactlyAsync(headerBuffer, 0, HeaderSize, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }

        // Read payload length from the header (Int32 LittleEndian)
        int payloadLength = BitConverter.ToInt32(headerBuffer, 0);
        if (payloadLength < 0 || payloadLength > MaxPayloadLength)
        {
            throw new InvalidDataException($"Invalid payload length: {payloadLength}");
        }

        // Create buffer depending on actual payload length
        byte[] payload = new byte[payloadLength];
        if (payloadLength > 0)
        {
            try
            {
                // Read exactly payload length bytes
                await _stream.ReadExactlyAsync(payload, 0, payloadLength, cancellationToken).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        return ProtocolFrame.FromHeaderAndPayload(headerBuffer, payload);
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        _sendLock.Dispose();
        _stream.Dispose();
    }
}
