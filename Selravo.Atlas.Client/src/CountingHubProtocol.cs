using System;
using System.Buffers;
using System.Threading;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;

namespace Selravo.Atlas.Client;

/// <summary>
/// Global wire statistics for hub protocol traffic.
/// </summary>
public sealed class CountingHubProtocol : IHubProtocol
{
    private readonly IHubProtocol _inner;
    /// <summary>
    /// Counters are static, so every instance and connection in the process adds to the same
    /// totals.
    /// </summary>
    private static long _bytesRead, _bytesWritten, _messagesRead, _messagesWritten;

    /// <summary>
    /// Bytes read from server.
    /// </summary>
    public static long BytesRead => Interlocked.Read(ref _bytesRead);

    /// <summary>
    /// Bytes written to server.
    /// </summary>
    public static long BytesWritten => Interlocked.Read(ref _bytesWritten);

    /// <summary>
    /// Messages read from server.
    /// </summary>
    public static long MessagesRead => Interlocked.Read(ref _messagesRead);

    /// <summary>
    /// Messages written to server.
    /// </summary>
    public static long MessagesWritten => Interlocked.Read(ref _messagesWritten);

    /// <summary>
    /// Resets all counters to zero.
    /// </summary>
    public static void Reset()
    {
        // Each field is zeroed on its own, so a reader running at the same time may see some
        // counters reset and others not yet.
        Interlocked.Exchange(ref _bytesRead, 0);
        Interlocked.Exchange(ref _bytesWritten, 0);
        Interlocked.Exchange(ref _messagesRead, 0);
        Interlocked.Exchange(ref _messagesWritten, 0);
    }

    /// <summary>
    /// Initializes a new instance of the
    /// <see cref="CountingHubProtocol"/> class
    /// wrapping the specified
    /// inner protocol.
    /// </summary>
    /// <param name="inner">
    /// The underlying protocol
    /// to delegate message
    /// encoding and decoding to
    /// while counting traffic.
    /// </param>
    public CountingHubProtocol (
        IHubProtocol inner)
    {
        ArgumentNullException.ThrowIfNull(inner);

        _inner = inner;
    }

    /// <inheritdoc />
    public string Name => _inner.Name;

    /// <inheritdoc />
    public int Version => _inner.Version;

    /// <inheritdoc />
    public TransferFormat TransferFormat =>
        _inner.TransferFormat;

    /// <inheritdoc />
    public bool IsVersionSupported (int version) =>
        _inner.IsVersionSupported(version);

    /// <inheritdoc />
    public bool TryParseMessage (
        ref ReadOnlySequence<byte> input,
        IInvocationBinder binder,
        out HubMessage? message)
    {
        long before = input.Length;
        bool result = _inner.TryParseMessage(
            ref input, binder, out message);

        // When parsing fails for lack of a full message, nothing is counted, so partial frames are
        // only counted once they complete.
        if (result)
        {
            // Consumed length is taken from how far the inner parser advanced input, so a message
            // of 40 bytes in a 100-byte buffer leaves 60 and adds 40.
            Interlocked.Add(
                ref _bytesRead,
                before - input.Length);
            Interlocked.Increment(
                ref _messagesRead);
        }

        return result;
    }

    /// <inheritdoc />
    public void WriteMessage (
        HubMessage message,
        IBufferWriter<byte> output)
    {
        // Bytes are counted at Advance, which gives the committed size rather than the size of the
        // buffers asked for by GetSpan or GetMemory.
        var countingWriter =
            new CountingBufferWriter(output);
        _inner.WriteMessage(message, countingWriter);

        // Counting happens only after the inner write returns, so a write that throws adds
        // nothing.
        Interlocked.Add(
            ref _bytesWritten,
            countingWriter.BytesWritten);
        Interlocked.Increment(
            ref _messagesWritten);
    }

    /// <inheritdoc />
    public ReadOnlyMemory<byte> GetMessageBytes (
        HubMessage message)
    {
        ReadOnlyMemory<byte> bytes =
            _inner.GetMessageBytes(message);

        // Bytes from this path are counted when the payload is produced, whether or not it is sent
        // later.
        Interlocked.Add(
            ref _bytesWritten,
            bytes.Length);
        Interlocked.Increment(
            ref _messagesWritten);

        return bytes;
    }

    private sealed class CountingBufferWriter (
        IBufferWriter<byte> inner)
        : IBufferWriter<byte>
    {
        public long BytesWritten { get; private set; }

        public void Advance (int count)
        {
            // The total is added before passing on, so an inner Advance that throws still leaves
            // the count raised.
            BytesWritten += count;
            inner.Advance(count);
        }

        public Memory<byte> GetMemory (int sizeHint = 0) =>
            inner.GetMemory(sizeHint);

        public Span<byte> GetSpan (int sizeHint = 0) =>
            inner.GetSpan(sizeHint);
    }
}
