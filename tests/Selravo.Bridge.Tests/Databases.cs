/*
 * Gives each test a scratch database on a local PostgreSQL or MariaDB server. CreateAsync creates
 * it under a fresh name and runs the given schema SQL, QueryAsync reads rows back, and
 * DisposeAsync drops it. The Server strings hold the fixed local credentials and turn pooling off,
 * so the helpers' own connections close when disposed.
 */
using MySqlConnector;
using Npgsql;

namespace Selravo.Bridge.Tests;

/// <summary>A PostgreSQL database of the test's own on the local server, dropped afterwards.</summary>
public sealed class PostgresDatabase : IAsyncDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5432;Username=selravo;Password=selravo;Pooling=false";

    /// <summary>
    /// The GUID in N format is 32 hex digits without hyphens, so the name can be placed unquoted in
    /// CREATE and DROP statements.
    /// </summary>
    public string Name { get; } = "selravo_test_" + Guid.NewGuid().ToString("N");
    public string ConnectionString => $"{Server};Database={Name}";

    public static async Task<PostgresDatabase> CreateAsync(string schema)
    {
        var database = new PostgresDatabase();
        // CREATE DATABASE runs over a connection to the postgres database, since the new one does
        // not exist yet.
        await ExecuteAsync(Server + ";Database=postgres", $"CREATE DATABASE {database.Name}");
        // The schema is run as one command in the new database and may be any statement.
        await ExecuteAsync(database.ConnectionString, schema);
        return database;
    }

    /// <summary>
    /// Returns each row as an object array of its column values in SELECT order; an empty result
    /// gives an empty list.
    /// </summary>
    public async Task<List<object[]>> QueryAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    // FORCE: the plug-in keeps its own pooled connections open.
    public async ValueTask DisposeAsync() => await ExecuteAsync(Server + ";Database=postgres", $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
}

/// <summary>A MariaDB database of the test's own on the local server, dropped afterwards.</summary>
public sealed class MariaDbDatabase : IAsyncDisposable
{
    private const string Server = "Server=127.0.0.1;Port=3306;User ID=selravo;Password=selravo;Pooling=false";

    public string Name { get; } = "selravo_test_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// AllowLoadLocalInfile lets clients using this string run LOAD DATA LOCAL INFILE.
    /// </summary>
    public string ConnectionString => $"{Server};Database={Name};AllowLoadLocalInfile=true";

    public static async Task<MariaDbDatabase> CreateAsync(string schema)
    {
        var database = new MariaDbDatabase();
        // No database is named in the connection string for CREATE DATABASE, so the bare Server
        // string is used.
        await ExecuteAsync(Server, $"CREATE DATABASE {database.Name}");
        await ExecuteAsync(database.ConnectionString, schema);
        return database;
    }

    public async Task<List<object[]>> QueryAsync(string sql)
    {
        await using var connection = new MySqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// IF EXISTS keeps disposal from failing when the database is already gone.
    /// </summary>
    public async ValueTask DisposeAsync() => await ExecuteAsync(Server, $"DROP DATABASE IF EXISTS {Name}");
}
