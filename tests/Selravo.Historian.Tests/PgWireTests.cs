/*
 * Tests the Historian's PostgreSQL wire-protocol endpoint on its own PgWireHistorianHost. Data is
 * written over HTTP and then read through Npgsql with SQL against datasets, tags and data. The
 * tests check that non-SELECT statements and a wrong password are refused, and hand-built frames
 * sent over raw TCP check that malformed length words make the server close the connection. Each
 * test opens its own unpooled connection, so no state passes between them on the wire.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace Selravo.Historian.Tests;

public sealed class PgWireTests(PgWireHistorianHost host) : IClassFixture<PgWireHistorianHost>
{
    /// <summary>
    /// SSL off and pooling off make every open a fresh handshake, so the password check really
    /// runs; NoTypeLoading keeps Npgsql to its built-in types instead of querying the server's type
    /// catalog.
    /// </summary>
    private string ConnectionString(string password) =>
        $"Host=127.0.0.1;Port={host.PgPort};Username={PgWireHistorianHost.User};Password={password};Database=historian;SSL Mode=Disable;Pooling=false;Timeout=5;Server Compatibility Mode=NoTypeLoading";

    [Fact]
    public async Task Sql_over_the_postgres_wire_reads_datasets_tags_and_data()
    {
        var client = host.CreateClient();
        // Truncates to whole seconds, for example 12:00:07.4 becomes 12:00:07, so the times read
        // back can equal t0 exactly and the whole-second string bounds in the next test match the
        // stored times.
        var t0 = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddMinutes(-10);
        var write = await client.PostAsJsonAsync("/api/datasets/Sql/data", new Dictionary<string, object[]>
        {
            ["Mixer/Speed"] = [new { t = t0, v = 120.0, q = 192 }, new { t = t0.AddMinutes(1), v = 125.5, q = 192 }],
        });
        write.EnsureSuccessStatusCode();

        // The wire server emulates the catalog psql reads, not Npgsql's type loader.
        await using var connection = new NpgsqlConnection(ConnectionString(PgWireHistorianHost.Password));
        await connection.OpenAsync();

        Assert.Contains("Sql", await Column<string>(connection, "SELECT name FROM datasets"));
        // The exact name filter yields just the one row.
        Assert.Equal(["Mixer/Speed"], await Column<string>(connection, "SELECT name FROM tags WHERE dataset = 'Sql' AND name = 'Mixer/Speed'"));
        Assert.Contains("Mixer/Speed", await Column<string>(connection, "SELECT name FROM tags WHERE dataset = 'Sql'"));

        await using var data = new NpgsqlCommand(
            "SELECT timestamp, value, quality FROM data WHERE dataset = 'Sql' AND tag = 'Mixer/Speed' AND timestamp >= @from ORDER BY timestamp", connection);
        data.Parameters.AddWithValue("from", t0);
        var rows = new List<(DateTime, double, int)>();
        await using (var reader = await data.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                rows.Add((reader.GetDateTime(0).ToUniversalTime(), reader.GetDouble(1), reader.GetInt32(2)));
        Assert.Equal([(t0, 120.0, 192), (t0.AddMinutes(1), 125.5, 192)], rows);

        // The interface is read-only.
        var refused = await Assert.ThrowsAsync<PostgresException>(() => Column<string>(connection, "DELETE FROM tags"));
        // The refusal message names SELECT.
        Assert.Contains("SELECT", refused.MessageText);
    }

    [Fact]
    public async Task An_inclusive_end_bound_keeps_its_row_and_limit_zero_returns_none()
    {
        var client = host.CreateClient();
        var t0 = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddMinutes(-10);
        var write = await client.PostAsJsonAsync("/api/datasets/SqlBounds/data", new Dictionary<string, object[]>
        {
            ["Mixer/Speed"] = [new { t = t0, v = 120.0, q = 192 }, new { t = t0.AddMinutes(1), v = 125.5, q = 192 }],
        });
        write.EnsureSuccessStatusCode();

        await using var connection = new NpgsqlConnection(ConnectionString(PgWireHistorianHost.Password));
        await connection.OpenAsync();

        var from = t0.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var to = t0.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // The end bound equals the second point's time, so keeping 125.5 shows <= is applied as
        // inclusive.
        var query = $"SELECT value FROM data WHERE dataset = 'SqlBounds' AND tag = 'Mixer/Speed' AND timestamp >= '{from}' AND timestamp <= '{to}' ORDER BY timestamp";
        Assert.Equal([120.0, 125.5], await Column<double>(connection, query));
        // LIMIT 0 returns no rows, not all of them.
        Assert.Empty(await Column<double>(connection, query + " LIMIT 0"));
    }

    [Fact]
    public async Task A_wrong_password_is_refused()
    {
        await using var connection = new NpgsqlConnection(ConnectionString("not-the-password"));

        var refused = await Assert.ThrowsAsync<PostgresException>(() => connection.OpenAsync());

        // 28P01 is the standard PostgreSQL SQLSTATE for an invalid password.
        Assert.Equal("28P01", refused.SqlState);
    }

    [Fact]
    public async Task A_length_word_shorter_than_its_message_or_over_the_postgres_limits_closes_the_connection()
    {
        // A startup packet has no type byte: protocol version 3.0 as bytes 0,3,0,0, then
        // null-terminated key and value pairs closed by one more null.
        byte[] startup = Packet(null, [0, 3, 0, 0, .. Encoding.UTF8.GetBytes($"user\0{PgWireHistorianHost.User}\0\0")]);
        byte[] password = Packet('p', Encoding.UTF8.GetBytes($"{PgWireHistorianHost.Password}\0"));

        // Each case sends only a header whose length the server must judge before reading any
        // body.
        Assert.True(await ClosesAsync(Int32(1_000_000)), "startup packet over 10000 bytes");
        Assert.True(await ClosesAsync([.. startup, (byte)'p', .. Int32(100_000)]), "password message over 65535 bytes");
        // A length of 2 is shorter than the four bytes of the length word itself.
        Assert.True(await ClosesAsync([.. startup, .. password, (byte)'Q', .. Int32(2)]), "query length word shorter than itself");
    }

    private static byte[] Int32(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Optional type byte, then a big-endian length that counts itself but not the type byte, then
    /// the body; a 5-byte body gives length 9.
    /// </summary>
    private static byte[] Packet(char? type, byte[] body) =>
        [.. type is { } t ? new[] { (byte)t } : [], .. Int32(body.Length + 4), .. body];

    /// <summary>Sends the bytes and reports whether the server then closes the connection within five seconds.</summary>
    private async Task<bool> ClosesAsync(byte[] sent)
    {
        // Any reply, such as an authentication request, is read and discarded. A read returning 0
        // or an IOException counts as closed, and hitting the five-second timeout counts as still
        // open.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, host.PgPort);
        var stream = tcp.GetStream();
        await stream.WriteAsync(sent);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var buffer = new byte[4096];
        try
        {
            while (await stream.ReadAsync(buffer, timeout.Token) > 0) { }
            return true;
        }
        catch (IOException) { return true; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Reads the first column of every row as T, in result order.
    /// </summary>
    private static async Task<List<T>> Column<T>(NpgsqlConnection connection, string sql)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<T>();
        while (await reader.ReadAsync())
            values.Add(reader.GetFieldValue<T>(0));
        return values;
    }
}
