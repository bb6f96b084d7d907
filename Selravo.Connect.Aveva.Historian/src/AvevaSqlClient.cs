using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// The AVEVA Historian client over the Runtime database: each call opens a pooled SqlClient
/// connection (SQL Server authentication), runs one of the <see cref="AvevaQueries"/> with its
/// bound parameters, and maps the rows. Nothing is concatenated into the SQL.
/// </summary>
internal sealed class AvevaSqlClient : IAvevaHistorianClient
{
    // SQL Server error numbers that mean the login itself was refused.
    private static readonly HashSet<int> LoginRefused = [18456, 18470, 18487, 18488];

    // Error numbers that mean the server accepted the login but the database cannot be opened.
    private static readonly HashSet<int> DatabaseUnavailable = [4060, 942, 911, 4063];

    private readonly string _connectionString;

    public AvevaSqlClient(AvevaHistorianOptions options)
    {
        _connectionString = new SqlConnectionStringBuilder
        {
            DataSource = options.Server,
            InitialCatalog = options.Database,
            UserID = options.Username,
            Password = options.Password,
            Encrypt = options.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = options.TrustServerCertificate,
            ApplicationName = "Selravo.Connect.Aveva.Historian",
        }.ConnectionString;
    }

    public async Task<AvevaTestConnectResult> TestConnectAsync(CancellationToken cancellationToken)
    {
        SqlConnection connection;
        try
        {
            connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (TlsRejection.IsIn(ex))
        {
            return new AvevaTestConnectResult(true, false, false, null, CertificateRejected: true,
                FailureDetail: PluginFailure.Describe(ex));
        }
        catch (SqlException ex) when (LoginRefused.Contains(ex.Number))
        {
            return new AvevaTestConnectResult(true, false, false, null);
        }
        catch (SqlException ex) when (DatabaseUnavailable.Contains(ex.Number))
        {
            return new AvevaTestConnectResult(true, true, false, null, DatabaseAccessible: false,
                FailureDetail: PluginFailure.Describe(ex));
        }
        catch (SqlException ex) when (ex.Number is -2 or -1 or 2 or 53 or 26 or 40 or 121 or 10060 or 10061 or 11001)
        {
            return new AvevaTestConnectResult(false, false, false, null, FailureDetail: PluginFailure.Describe(ex));
        }

        await using (connection)
        {
            await using var command = new SqlCommand("SELECT OBJECT_ID('dbo.Tag','U')", connection);
            var objectId = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return new AvevaTestConnectResult(true, true, objectId is not null and not DBNull, connection.ServerVersion);
        }
    }

    public async Task<IReadOnlyList<AvevaTag>> BrowseTagsAsync(string tagFilter, CancellationToken cancellationToken)
    {
        var tags = new List<AvevaTag>();
        await QueryAsync(AvevaQueries.BrowseTags(tagFilter), reader => tags.Add(new AvevaTag(
            reader.GetString(0),
            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            reader.IsDBNull(2) ? string.Empty : reader.GetString(2))), cancellationToken).ConfigureAwait(false);
        return tags;
    }

    public async Task<IReadOnlyList<AvevaTvq>> GetHistoryAsync(string tag, DateTime afterUtc, DateTime asOfUtc, CancellationToken cancellationToken)
    {
        var tvqs = new List<AvevaTvq>();
        await QueryAsync(AvevaQueries.GetHistory(tag, afterUtc, asOfUtc), reader => tvqs.Add(ReadTvq(reader)), cancellationToken)
            .ConfigureAwait(false);
        return tvqs;
    }

    public async Task<AvevaTvq?> GetLatestAsync(string tag, CancellationToken cancellationToken)
    {
        AvevaTvq? latest = null;
        await QueryAsync(AvevaQueries.GetLatest(tag), reader => latest = ReadTvq(reader), cancellationToken).ConfigureAwait(false);
        return latest;
    }

    /// <summary>
    /// One History/Live row: <c>DateTime, TagName, vValue, QualityDetail</c>. The Runtime database
    /// keeps DateTime as UTC for the <c>wwTimeZone</c>-less queries used here.
    /// </summary>
    internal static AvevaTvq ReadTvq(SqlDataReader reader)
    {
        var timestamp = DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc);
        object? value = reader.IsDBNull(2) ? null : reader.GetValue(2);
        var quality = reader.IsDBNull(3) ? AvevaQuality.Bad : (AvevaQuality)Convert.ToInt32(reader.GetValue(3));
        // vValue is a sql_variant: the CLR type of the value read is its declared type.
        return new AvevaTvq(timestamp, value, value?.GetType().FullName ?? string.Empty, quality);
    }

    private async Task QueryAsync((string Sql, AvevaQueryParameter[] Parameters) query, Action<SqlDataReader> onRow, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = BuildCommand(query, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            onRow(reader);
    }

    internal static SqlCommand BuildCommand((string Sql, AvevaQueryParameter[] Parameters) query, SqlConnection connection)
    {
        var command = new SqlCommand(query.Sql, connection);
        foreach (var parameter in query.Parameters)
        {
            var sqlParameter = command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            // A DateTime would go as the inferred datetime, rounded to 1/300 s, so a window's
            // bounds would move; History.DateTime is compared at full precision.
            if (parameter.Value is DateTime)
                sqlParameter.SqlDbType = System.Data.SqlDbType.DateTime2;
        }
        return command;
    }

    private async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
