using System.Buffers.Binary;

namespace Selravo.Historian.PGWire.Protocol;

// Reads frontend messages from the connection stream.
//
// Untyped messages (StartupMessage, CancelRequest, SSLRequest, GSSENCRequest)
// are a 4-byte Int32 length covering itself, followed by the payload.
// Typed messages are a 1-byte message type tag, then the same Int32 length and
// payload.
internal sealed class PgReader
{
    // PostgreSQL's own limits on a payload: a startup packet at most 10000 bytes, a password
    // message at most 65535, any other message below 1 GB. A length word outside them, or one
    // shorter than itself, is refused before anything is allocated.
    internal const int MaxStartupLength = 10000;
    internal const int MaxPasswordLength = 65535;
    private const int MaxMessageLength = 0x3FFFFFFE;

    private readonly Stream _stream;
    private readonly byte[] _header;

    public PgReader(Stream stream)
    {
        _stream = stream;
        _header = new byte[5];
    }

    // Reads a typed message: (type tag, payload without the length word).
    internal async ValueTask<(byte type, Memory<byte> payload)> ReadAsync(CancellationToken ct, int maxLength = MaxMessageLength)
    {
        await _stream.ReadExactlyAsync(_header, ct);
        var type = _header[0];
        var len = BinaryPrimitives.ReadInt32BigEndian(_header.AsSpan(1)) - 4;
        if (len < 0 || len > maxLength)
        {
            throw new InvalidDataException($"invalid length of frontend message '{(char)type}'");
        }
        var payload = len > 0 ? new byte[len] : Array.Empty<byte>();
        if (len > 0)
        {
            await _stream.ReadExactlyAsync(payload, ct);
        }
        return (type, payload);
    }

    // Reads the length-prefixed startup payload (StartupMessage,
    // CancelRequest, or SSLRequest sans its own length word).
    internal async ValueTask<Memory<byte>> ReadStartupAsync(CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await _stream.ReadExactlyAsync(lenBuf, ct);
        var len = BinaryPrimitives.ReadInt32BigEndian(lenBuf) - 4;
        if (len < 0 || len > MaxStartupLength)
        {
            throw new InvalidDataException("invalid length of startup packet");
        }
        var payload = len > 0 ? new byte[len] : Array.Empty<byte>();
        if (len > 0)
        {
            await _stream.ReadExactlyAsync(payload, ct);
        }
        return payload;
    }
}
