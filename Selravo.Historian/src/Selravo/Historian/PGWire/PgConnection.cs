/*
 * Serves one client connection of the PostgreSQL v3 wire protocol over a raw stream. RunAsync
 * calls StartupAsync once, then reads framed messages from PgReader and dispatches each by its
 * type byte. Every handler builds backend messages into the shared _out buffer through
 * BeginMessage/EndMessage, and RunAsync flushes that buffer after each message. Parse stores SQL
 * as named statements, and Bind turns a statement plus parameter values into finished SQL held in
 * a Portal. Describe or Execute computes the portal's result once, and Execute pages it out.
 * Handler failures become ErrorResponse messages, and the _skipUntilSync flag drops
 * extended-protocol messages until the next Sync.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using MediatR;
using Microsoft.Extensions.Logging;
using Selravo.Historian.PGWire.Protocol;
using Selravo.Historian.PGWire.Query;

namespace Selravo.Historian.PGWire;

/// <summary>
/// One PostgreSQL v3 wire-protocol session: startup (SSL and GSS encryption refused), a cleartext
/// password checked through the server's callback, then simple and extended queries answered by
/// <see cref="QueryDispatcher"/> until the client terminates.
/// </summary>
internal sealed class PgConnection
{
    /// <summary>
    /// Protocol version 3.0 packed as major &lt;&lt; 16 | minor, so 3 &lt;&lt; 16 = 196608;
    /// StartupAsync splits an unknown code back into major.minor the same way.
    /// </summary>
    private const int ProtocolVersion3 = 196608;
    /// <summary>
    /// These special request codes arrive in place of a protocol version in a startup packet, and
    /// StartupAsync handles each one before the version check.
    /// </summary>
    private const int SslRequestCode = 80877103;
    private const int GssEncRequestCode = 80877104;
    private const int CancelRequestCode = 80877102;

    /// <summary>
    /// StartupAsync writes the single 'N' byte straight to this stream; every other reply goes
    /// through _out.
    /// </summary>
    private readonly Stream _stream;
    private readonly ISender _mediator;
    private readonly ILogger _logger;
    /// <summary>
    /// Called with the user name and the cleartext password; a false result or a missing password
    /// ends the session with SQLSTATE 28P01.
    /// </summary>
    private readonly Func<string, string, bool> _validateCredentials;
    private readonly PgReader _reader;
    /// <summary>
    /// Holds every backend message built since the last FlushAsync; only FlushAsync sends it, and
    /// then it empties it.
    /// </summary>
    private readonly MemoryStream _out = new();
    /// <summary>
    /// Maps statement names for the whole session; the empty name is the unnamed statement, and
    /// Parse replaces any entry with the same name.
    /// </summary>
    private readonly Dictionary<string, PreparedStatement> _statements = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps portal names; Bind replaces an existing portal, which drops its cached result and send
    /// position.
    /// </summary>
    private readonly Dictionary<string, Portal> _portals = new(StringComparer.Ordinal);

    // After an error in the extended protocol, messages are discarded until the next Sync.
    private bool _skipUntilSync;

    public PgConnection(Stream stream, ISender mediator, ILogger logger, Func<string, string, bool> validateCredentials)
    {
        _stream = stream;
        _mediator = mediator;
        _logger = logger;
        _validateCredentials = validateCredentials;
        _reader = new PgReader(stream);
    }

    /// <summary>
    /// Runs startup, then handles one frontend message per loop and flushes after each one, so
    /// pipelined Parse/Bind/Execute replies go out message by message. The loop ends on Terminate
    /// 'X', end of stream, cancellation or a failed startup; exceptions outside the caught types
    /// propagate to the caller.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        if (!await StartupAsync(ct))
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            byte type;
            Memory<byte> payload;
            try
            {
                (type, payload) = await _reader.ReadAsync(ct);
            }
            catch (EndOfStreamException)
            {
                // The client closed the connection without sending Terminate, so the session ends
                // quietly.
                return;
            }

            if (type == (byte)'X')
            {
                return;
            }

            // Sync itself still gets through, because it clears the flag and sends ReadyForQuery.
            if (_skipUntilSync && type != (byte)'S')
            {
                continue;
            }

            try
            {
                switch ((char)type)
                {
                    case 'Q':
                        await SimpleQueryAsync(ReadCString(payload.Span, out _), ct);
                        break;
                    case 'P':
                        Parse(payload);
                        break;
                    case 'B':
                        Bind(payload);
                        break;
                    case 'D':
                        await DescribeAsync(payload, ct);
                        break;
                    case 'E':
                        await ExecuteAsync(payload, ct);
                        break;
                    case 'C':
                        Close(payload);
                        break;
                    case 'S':
                        _skipUntilSync = false;
                        WriteReadyForQuery();
                        break;
                    // Flush needs no work here, because the FlushAsync after the switch sends
                    // whatever is buffered.
                    case 'H':
                        break;
                    default:
                        throw new PgException("0A000", $"unsupported frontend message type '{(char)type}'");
                }
            }
            catch (Exception ex) when (ex is PgException or InvalidOperationException or FormatException or ArgumentException)
            {
                // Truncated messages land here too: reading or slicing past a span's end throws
                // ArgumentOutOfRangeException, an ArgumentException, which is reported as 42000.
                var code = ex is PgException pg ? pg.Code : "42000";
                WriteError("ERROR", code, ex.Message);
                // A simple query closes its own cycle with ReadyForQuery; after an
                // extended-protocol error, the client's Sync sends it instead.
                if (type == (byte)'Q')
                {
                    WriteReadyForQuery();
                }
                else
                {
                    _skipUntilSync = true;
                }
            }

            await FlushAsync(ct);
        }
    }

    // ==================== Startup ====================

    private async Task<bool> StartupAsync(CancellationToken ct)
    {
        // Loops because a client refused with 'N' sends a fresh startup packet on the same
        // connection. Returns true only after authentication succeeds and ReadyForQuery has been
        // sent.
        while (true)
        {
            var startup = await _reader.ReadStartupAsync(ct);
            // Fewer than four bytes leave no code to read, so the connection is dropped.
            if (startup.Length < 4)
            {
                return false;
            }

            var code = BinaryPrimitives.ReadInt32BigEndian(startup.Span);
            if (code is SslRequestCode or GssEncRequestCode)
            {
                // Encryption is not offered: 'N' tells the client to go on in plain text.
                _stream.WriteByte((byte)'N');
                // The client waits for this byte before it sends its next startup packet, so it is
                // flushed at once.
                await _stream.FlushAsync(ct);
                continue;
            }

            if (code == CancelRequestCode)
            {
                // Queries are not cancellable; the request is closed without a reply, as the protocol allows.
                return false;
            }

            if (code != ProtocolVersion3)
            {
                // For example, code 131072 is reported as 2.0.
                WriteError("FATAL", "0A000", $"unsupported frontend protocol {code >> 16}.{code & 0xFFFF}: server supports 3.0");
                await FlushAsync(ct);
                return false;
            }

            // The key/value parameters follow the 4-byte version code.
            var parameters = ReadStartupParameters(startup.Span[4..]);
            // A missing user becomes the empty string, which still goes to the credential
            // callback.
            var user = parameters.GetValueOrDefault("user") ?? "";

            // AuthenticationCleartextPassword, then the PasswordMessage.
            BeginMessage('R');
            // Authentication code 3 asks the client for a cleartext password; the flush below lets
            // the client see it before answering.
            WriteInt32(3);
            EndMessage();
            await FlushAsync(ct);

            // The reply is read with PgReader.MaxPasswordLength as the length limit; any message
            // type other than 'p' counts as a failed login.
            var (type, payload) = await _reader.ReadAsync(ct, PgReader.MaxPasswordLength);
            var password = type == (byte)'p' ? ReadCString(payload.Span, out _) : null;
            if (password is null || !_validateCredentials(user, password))
            {
                _logger.LogWarning("PGWire password authentication failed for user {User}", user);
                WriteError("FATAL", "28P01", $"password authentication failed for user \"{user}\"");
                await FlushAsync(ct);
                return false;
            }

            // AuthenticationOk, the session parameters clients expect, the backend key, ready.
            BeginMessage('R');
            WriteInt32(0);
            EndMessage();
            WriteParameterStatus("server_version", "16.0");
            WriteParameterStatus("server_encoding", "UTF8");
            WriteParameterStatus("client_encoding", "UTF8");
            WriteParameterStatus("DateStyle", "ISO, MDY");
            WriteParameterStatus("IntervalStyle", "postgres");
            WriteParameterStatus("TimeZone", "UTC");
            WriteParameterStatus("integer_datetimes", "on");
            WriteParameterStatus("standard_conforming_strings", "on");
            WriteParameterStatus("is_superuser", "on");
            WriteParameterStatus("session_authorization", user);
            WriteParameterStatus("application_name", parameters.GetValueOrDefault("application_name") ?? "");
            // BackendKeyData carries the process id and a random secret; CancelRequest packets are
            // closed without these being checked.
            BeginMessage('K');
            WriteInt32(Environment.ProcessId);
            WriteInt32(Random.Shared.Next());
            EndMessage();
            WriteReadyForQuery();
            await FlushAsync(ct);
            _logger.LogDebug("PGWire session started for user {User}", user);
            return true;
        }
    }

    /// <summary>
    /// Reads NUL-terminated key/value pairs until a zero byte or the end of the span; a repeated
    /// key keeps its last value. A key without a terminated value throws PgException, which
    /// StartupAsync does not catch.
    /// </summary>
    private static Dictionary<string, string> ReadStartupParameters(ReadOnlySpan<byte> span)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        while (span.Length > 0 && span[0] != 0)
        {
            var key = ReadCString(span, out var used);
            span = span[used..];
            var value = ReadCString(span, out used);
            span = span[used..];
            parameters[key] = value;
        }
        return parameters;
    }

    // ==================== Simple query ====================

    private async Task SimpleQueryAsync(string sql, CancellationToken ct)
    {
        // Whitespace and trailing semicolons are stripped only for this test: " ; " becomes empty
        // and gets EmptyQueryResponse 'I'. DispatchAsync still receives the untrimmed text.
        if (string.IsNullOrWhiteSpace(sql.Trim().TrimEnd(';')))
        {
            BeginMessage('I');
            EndMessage();
            WriteReadyForQuery();
            return;
        }

        var result = await DispatchAsync(sql, ct);
        if (result.Columns.Count > 0)
        {
            // An empty format list means every column is sent as text.
            WriteRowDescription(result.Columns, []);
        }
        foreach (var row in result.Rows)
        {
            WriteDataRow(row, result.Columns, []);
        }
        // CommandComplete uses the dispatcher's tag when it has one, and otherwise "SELECT" with
        // the row count.
        WriteCommandComplete(result, result.Rows.Count);
        WriteReadyForQuery();
    }

    /// <summary>
    /// A null result from QueryDispatcher is reported as SQLSTATE 42P01 with its
    /// UnknownTableMessage.
    /// </summary>
    private async Task<QueryResult> DispatchAsync(string sql, CancellationToken ct) =>
        await QueryDispatcher.DispatchAsync(sql, _mediator, ct)
        ?? throw new PgException("42P01", QueryDispatcher.UnknownTableMessage);

    // ==================== Extended query ====================

    private void Parse(Memory<byte> payload)
    {
        // The message holds a statement name, the SQL text, an Int16 count, then that many Int32
        // parameter type OIDs read at 4-byte steps. The SQL is only stored, not checked or run,
        // and the reply is ParseComplete '1'.
        ReadOnlySpan<byte> span = payload.Span;
        var name = ReadCString(span, out var used);
        span = span[used..];
        var sql = ReadCString(span, out used);
        span = span[used..];
        var count = BinaryPrimitives.ReadInt16BigEndian(span);
        span = span[2..];
        var oids = new int[count];
        for (var i = 0; i < count; i++)
        {
            oids[i] = BinaryPrimitives.ReadInt32BigEndian(span[(i * 4)..]);
        }

        _statements[name] = new PreparedStatement(sql, oids);
        BeginMessage('1');
        EndMessage();
    }

    private void Bind(Memory<byte> payload)
    {
        // The message holds a portal name, a statement name, parameter format codes, and an Int16
        // value count. Each value is an Int32 length plus its bytes, followed by result format
        // codes. PgValueCodec substitutes the values into the statement's SQL, so the portal keeps
        // finished text and no link to the statement.
        ReadOnlySpan<byte> span = payload.Span;
        var portalName = ReadCString(span, out var used);
        span = span[used..];
        var statementName = ReadCString(span, out used);
        span = span[used..];
        if (!_statements.TryGetValue(statementName, out var statement))
        {
            throw new PgException("26000", $"prepared statement \"{statementName}\" does not exist");
        }

        var formats = ReadInt16Array(ref span);
        var valueCount = BinaryPrimitives.ReadInt16BigEndian(span);
        span = span[2..];
        var values = new byte[]?[valueCount];
        for (var i = 0; i < valueCount; i++)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(span);
            span = span[4..];
            // Any negative length marks NULL, not only -1.
            if (length < 0)
            {
                values[i] = null;
                continue;
            }
            values[i] = span[..length].ToArray();
            span = span[length..];
        }
        var resultFormats = ReadInt16Array(ref span);

        var sql = PgValueCodec.SubstituteParameters(statement.Sql, values, formats, statement.ParameterOids);
        // Binding an existing portal name replaces that portal, so its earlier Result and Sent are
        // lost.
        _portals[portalName] = new Portal(sql, resultFormats);
        BeginMessage('2');
        EndMessage();
    }

    /// <summary>
    /// Kind 'S' describes a statement without running it; any other kind byte is looked up as a
    /// portal.
    /// </summary>
    private async Task DescribeAsync(Memory<byte> payload, CancellationToken ct)
    {
        var kind = (char)payload.Span[0];
        var name = ReadCString(payload.Span[1..], out _);
        if (kind == 'S')
        {
            if (!_statements.TryGetValue(name, out var statement))
            {
                throw new PgException("26000", $"prepared statement \"{name}\" does not exist");
            }

            // Undeclared parameter types go out as 0 (unspecified), so the client sends text.
            var parameterCount = Math.Max(statement.ParameterOids.Length, PgValueCodec.MaxParameterNumber(statement.Sql));
            BeginMessage('t');
            WriteInt16((short)parameterCount);
            for (var i = 0; i < parameterCount; i++)
            {
                WriteInt32(i < statement.ParameterOids.Length ? statement.ParameterOids[i] : 0);
            }
            EndMessage();

            // Statement columns come from the SQL text alone; a null or empty list is answered
            // with NoData 'n'.
            var columns = QueryDispatcher.DescribeColumns(statement.Sql);
            if (columns is { Count: > 0 })
            {
                WriteRowDescription(columns, []);
            }
            else
            {
                BeginMessage('n');
                EndMessage();
            }
            return;
        }

        if (!_portals.TryGetValue(name, out var portal))
        {
            throw new PgException("34000", $"portal \"{name}\" does not exist");
        }

        // A portal has its parameters bound, so it is run here and its rows kept for Execute:
        // the RowDescription then matches exactly what Execute sends.
        portal.Result ??= await DispatchAsync(portal.Sql, ct);
        if (portal.Result.Columns.Count > 0)
        {
            WriteRowDescription(portal.Result.Columns, portal.ResultFormats);
        }
        else
        {
            BeginMessage('n');
            EndMessage();
        }
    }

    /// <summary>
    /// Sends rows from the portal's cached result starting at Sent. It sends at most maxRows of
    /// them when maxRows is positive, and otherwise all that remain. Example with 250 rows and
    /// maxRows 100: the first two calls send rows 0-99 and 100-199, each followed by
    /// PortalSuspended 's'. The third sends rows 200-249 and then CommandComplete.
    /// </summary>
    private async Task ExecuteAsync(Memory<byte> payload, CancellationToken ct)
    {
        var name = ReadCString(payload.Span, out var used);
        var maxRows = BinaryPrimitives.ReadInt32BigEndian(payload.Span[used..]);
        if (!_portals.TryGetValue(name, out var portal))
        {
            throw new PgException("34000", $"portal \"{name}\" does not exist");
        }

        var result = portal.Result ??= await DispatchAsync(portal.Sql, ct);
        var end = maxRows > 0 ? Math.Min(result.Rows.Count, portal.Sent + maxRows) : result.Rows.Count;
        for (var i = portal.Sent; i < end; i++)
        {
            WriteDataRow(result.Rows[i], result.Columns, portal.ResultFormats);
        }
        portal.Sent = end;

        if (end < result.Rows.Count)
        {
            BeginMessage('s');
            EndMessage();
            return;
        }
        // The tag counts every row of the result, not just this batch, so it is 250 in the
        // example. A later Execute on the finished portal sends no rows and repeats
        // CommandComplete.
        WriteCommandComplete(result, result.Rows.Count);
    }

    /// <summary>
    /// Kind 'S' removes a statement and any other kind removes a portal. An unknown name is not an
    /// error, and CloseComplete '3' is still sent. Portals bound from a closed statement stay
    /// usable.
    /// </summary>
    private void Close(Memory<byte> payload)
    {
        var kind = (char)payload.Span[0];
        var name = ReadCString(payload.Span[1..], out _);
        if (kind == 'S')
        {
            _statements.Remove(name);
        }
        else
        {
            _portals.Remove(name);
        }
        BeginMessage('3');
        EndMessage();
    }

    /// <summary>
    /// Reads an Int16 count and that many Int16 values, and moves the caller's span past them
    /// through the ref parameter. Example: bytes 00 02 00 00 00 01 give {0, 1} and advance the span
    /// by 6 bytes.
    /// </summary>
    private static short[] ReadInt16Array(ref ReadOnlySpan<byte> span)
    {
        var count = BinaryPrimitives.ReadInt16BigEndian(span);
        span = span[2..];
        var values = new short[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = BinaryPrimitives.ReadInt16BigEndian(span[(i * 2)..]);
        }
        span = span[(count * 2)..];
        return values;
    }

    // ==================== Backend messages ====================

    private void WriteRowDescription(IReadOnlyList<PgColumn> columns, short[] formats)
    {
        // Each field holds the name, a table OID and attribute number of 0, the type OID, the
        // fixed size or -1, a type modifier of -1, and the format code chosen by FormatOf.
        BeginMessage('T');
        WriteInt16((short)columns.Count);
        for (var i = 0; i < columns.Count; i++)
        {
            WriteCString(columns[i].Name);
            WriteInt32(0); // table OID
            WriteInt16(0); // column attribute number
            WriteInt32(columns[i].Oid);
            WriteInt16(TypeSize(columns[i].Oid));
            WriteInt32(-1); // type modifier
            WriteInt16(FormatOf(formats, i));
        }
        EndMessage();
    }

    private void WriteDataRow(string?[] row, IReadOnlyList<PgColumn> columns, short[] formats)
    {
        // A row shorter than the column list is padded with NULLs (length -1), and extra row
        // values are ignored. Binary-format columns are encoded by PgValueCodec from the column
        // OID; the others are sent as UTF-8 text.
        BeginMessage('D');
        WriteInt16((short)columns.Count);
        for (var i = 0; i < columns.Count; i++)
        {
            var value = i < row.Length ? row[i] : null;
            if (value is null)
            {
                WriteInt32(-1);
                continue;
            }
            var bytes = FormatOf(formats, i) == 1
                ? PgValueCodec.EncodeBinary(value, columns[i].Oid)
                : Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            _out.Write(bytes);
        }
        EndMessage();
    }

    private void WriteCommandComplete(QueryResult result, int rows)
    {
        BeginMessage('C');
        WriteCString(result.CommandTag ?? "SELECT " + rows.ToString(CultureInfo.InvariantCulture));
        EndMessage();
    }

    private void WriteParameterStatus(string name, string value)
    {
        BeginMessage('S');
        WriteCString(name);
        WriteCString(value);
        EndMessage();
    }

    private void WriteReadyForQuery()
    {
        // The transaction status is always idle 'I'; the session keeps no transaction state.
        BeginMessage('Z');
        _out.WriteByte((byte)'I');
        EndMessage();
    }

    private void WriteError(string severity, string code, string message)
    {
        // The fields are the severity twice (S and V), the SQLSTATE (C) and the message (M), each
        // NUL-terminated, then a zero byte that closes the field list.
        BeginMessage('E');
        _out.WriteByte((byte)'S');
        WriteCString(severity);
        _out.WriteByte((byte)'V');
        WriteCString(severity);
        _out.WriteByte((byte)'C');
        WriteCString(code);
        _out.WriteByte((byte)'M');
        WriteCString(message);
        _out.WriteByte(0);
        EndMessage();
    }

    // A format list of length 0 means all text, of length 1 applies to every column.
    private static short FormatOf(short[] formats, int index) =>
        formats.Length == 0 ? (short)0 : formats.Length == 1 ? formats[0] : index < formats.Length ? formats[index] : (short)0;

    /// <summary>
    /// Gives the byte width of fixed-size types; every other OID gets -1, meaning variable length.
    /// </summary>
    private static short TypeSize(int oid) => oid switch
    {
        PgOids.Bool => 1,
        PgOids.Int4 => 4,
        PgOids.Int8 or PgOids.Float8 or PgOids.TimestampTz => 8,
        _ => -1,
    };

    // ==================== Framing ====================

    private long _messageStart;

    // Type byte, then a length placeholder patched by EndMessage.
    private void BeginMessage(char type)
    {
        // Only one message can be open at a time, because each BeginMessage overwrites the single
        // _messageStart field.
        _out.WriteByte((byte)type);
        _messageStart = _out.Position;
        WriteInt32(0);
    }

    private void EndMessage()
    {
        var end = _out.Position;
        // The length counts its own four bytes and the body but not the type byte. Example:
        // ParseComplete is '1' plus four length bytes, so its length is 4.
        var length = (int)(end - _messageStart);
        // GetBuffer exposes the stream's underlying array, so the placeholder is patched in place.
        BinaryPrimitives.WriteInt32BigEndian(_out.GetBuffer().AsSpan((int)_messageStart, 4), length);
    }

    private void WriteInt16(short value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteInt16BigEndian(b, value);
        _out.Write(b);
    }

    private void WriteInt32(int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        _out.Write(b);
    }

    private void WriteCString(string value)
    {
        _out.Write(Encoding.UTF8.GetBytes(value));
        _out.WriteByte(0);
    }

    private async Task FlushAsync(CancellationToken ct)
    {
        if (_out.Length == 0)
        {
            return;
        }
        // Only the first Length bytes of the buffer are valid; the array itself can be larger.
        await _stream.WriteAsync(_out.GetBuffer().AsMemory(0, (int)_out.Length), ct);
        await _stream.FlushAsync(ct);
        // Setting the length to zero empties the buffer and moves Position back to the start, so
        // the next messages reuse the same storage.
        _out.SetLength(0);
    }

    /// <summary>
    /// Decodes UTF-8 up to the first zero byte, and used counts the bytes including that
    /// terminator. Example: "ab\0cd" gives "ab" with used 3. A missing terminator throws
    /// protocol-violation 08P01.
    /// </summary>
    private static string ReadCString(ReadOnlySpan<byte> span, out int used)
    {
        var end = span.IndexOf((byte)0);
        if (end < 0)
        {
            throw new PgException("08P01", "malformed message: unterminated string");
        }
        used = end + 1;
        return Encoding.UTF8.GetString(span[..end]);
    }

    /// <summary>
    /// ParameterOids holds only the types declared at Parse, which can be fewer than the parameters
    /// the SQL uses.
    /// </summary>
    private sealed record PreparedStatement(string Sql, int[] ParameterOids);

    /// <summary>
    /// Result caches the query output across Describe and Execute, so each binding runs its query
    /// once; Sent is the index of the next row Execute will send.
    /// </summary>
    private sealed class Portal(string sql, short[] resultFormats)
    {
        public string Sql { get; } = sql;
        public short[] ResultFormats { get; } = resultFormats;
        public QueryResult? Result { get; set; }
        public int Sent { get; set; }
    }

    /// <summary>
    /// Carries the SQLSTATE that RunAsync puts into the ErrorResponse; the other exception types
    /// RunAsync catches get 42000.
    /// </summary>
    private sealed class PgException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
