using System.Data.Common;
using System.Diagnostics;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Connects to and queries an egress target database. Static only.
/// </summary>
/// <remarks>
/// A host that does not answer at all is unreachable; any other failure is classified by the dialect
/// under the criterion it names, and a rejected TLS handshake is reported on its own.
/// </remarks>
public static class SqlEgressProbe
{
    /// <summary>The network-reachability criterion.</summary>
    internal const string ServerReachableCriterion = "Server reachable";

    /// <summary>The TLS-negotiation criterion: the channel below the credentials and the SQL.</summary>
    internal const string TlsHandshakeCriterion = "TLS handshake";

    /// <summary>
    /// Connects and asks the dialect to describe the server, discarding its output. This is the
    /// plugin's connection check: it makes exactly one attempt, so the caller owns the retry policy.
    /// </summary>
    /// <param name="dialect">The database in question.</param>
    /// <param name="connectionString">A fully-formed ADO.NET connection string.</param>
    /// <param name="timeout">Bounds the whole attempt, so a host that never answers cannot hang the caller.</param>
    /// <param name="cancellationToken">Cancels the attempt.</param>
    public static async Task<PluginConnectionResult> CheckConnectionAsync(
        ISqlEgressDialect dialect, string connectionString, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Checked before the dialect sees the string, so a blank setting is refused with a plain
        // message instead of a driver exception.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return PluginConnectionResult.Refused($"The {dialect.Name} connection string is blank.");
        }

        DbConnection connection;
        try
        {
            connection = dialect.CreateConnection(connectionString);
        }
        catch (Exception ex)
        {
            // Creating the connection failed before any network attempt, so this is refused, never
            // unreachable.
            return PluginConnectionResult.Refused($"The {dialect.Name} connection string cannot be used: {PluginFailure.Describe(ex)}");
        }

        // Linked to the caller's token so either the caller or the timeout ends the attempt; the
        // catch filters below tell the two apart.
        using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptTimeout.CancelAfter(timeout);

        try
        {
            // Disposal is registered only inside the try, and it covers both the open and the
            // describe call on every exit path.
            await using var _ = connection.ConfigureAwait(false);
            await connection.OpenAsync(attemptTimeout.Token).ConfigureAwait(false);
            await dialect.DescribeServerAsync(connection, attemptTimeout.Token).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's cancellation propagates as an exception instead of being reported as a
            // timeout.
            throw; // An external cancellation is not a connection result.
        }
        catch (OperationCanceledException)
        {
            // Only the internal timeout reaches here: a host silent for the whole window is
            // reported as unreachable.
            return PluginConnectionResult.Unreachable(
                $"{dialect.Name} did not answer within {timeout.TotalSeconds:0} s.");
        }
        catch (Exception ex)
        {
            return ClassifyConnection(dialect, ex);
        }
    }

    /// <summary>
    /// Maps a failure to a <see cref="PluginConnectionResult"/> - the plugin's connection summary, not a
    /// per-criterion test.
    /// </summary>
    /// <remarks>
    /// A rejected TLS handshake is refused with its own reason. A failure classified as "Server reachable"
    /// means the host did not answer at all; anything else is refused under its criterion.
    /// </remarks>
    internal static PluginConnectionResult ClassifyConnection(ISqlEgressDialect dialect, Exception ex)
    {
        // TLS is checked before the dialect's classification so a handshake rejection is never
        // filed under another criterion.
        if (TlsRejectionReason(dialect, ex) is { } tls)
        {
            return PluginConnectionResult.Refused(tls);
        }

        var classified = dialect.ClassifyConnectionFailure(ex);
        var reason = $"{dialect.Name}: {PluginFailure.Clean(classified.Detail)}";

        // Ordinal match on the exact criterion text; a dialect must return
        // ServerReachableCriterion verbatim to get an Unreachable result.
        return string.Equals(classified.Criterion, ServerReachableCriterion, StringComparison.Ordinal)
            ? PluginConnectionResult.Unreachable(reason)
            : PluginConnectionResult.Refused($"{classified.Criterion}. {reason}");
    }

    /// <summary>
    /// Names the failure when TLS was rejected, or <see langword="null"/> when it was not.
    /// </summary>
    private static string? TlsRejectionReason(ISqlEgressDialect dialect, Exception ex)
    {
        var cause = TlsRejection.Find(ex);
        return cause == null ? null : $"The TLS handshake with {dialect.Name} was rejected: {TlsRejection.Describe(ex, cause)}";
    }

    /// <summary>
    /// Connects and queries the server, so a user sees what they would be writing to before any event
    /// flows. Runs exactly once.
    /// </summary>
    /// <param name="dialect">The database being tested.</param>
    /// <param name="connectionString">The connection under test.</param>
    /// <param name="timeout">Bounds the whole test so a firewalled or dead host cannot hang the dialog.</param>
    /// <param name="cancellationToken">Cancels the test.</param>
    public static async Task<PluginTestResult> TestAsync(
        ISqlEgressDialect dialect, string connectionString, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Started before the connection is created so the reported elapsed time covers every
        // failure path, including a bad connection string.
        var stopwatch = Stopwatch.StartNew();

        DbConnection connection;
        try
        {
            connection = dialect.CreateConnection(connectionString);
        }
        catch (Exception ex)
        {
            return PluginTestResult.Failed(
                $"The {dialect.Name} connection string could not be used.",
                stopwatch.Elapsed,
                "Connection string",
                ex.Message,
                "ConnectionString");
        }

        using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptTimeout.CancelAfter(timeout);

        try
        {
            await using var _ = connection.ConfigureAwait(false);
            await connection.OpenAsync(attemptTimeout.Token).ConfigureAwait(false);
            var info = await dialect.DescribeServerAsync(connection, attemptTimeout.Token).ConfigureAwait(false);

            return PluginTestResult.Passed(
                $"Connected to {dialect.Name}, database '{info.Database}'.",
                stopwatch.Elapsed,
                new Dictionary<string, string>
                {
                    ["ServerVersion"] = info.ServerVersion,
                    ["Database"] = info.Database,
                });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return PluginTestResult.Failed(
                $"Connecting to {dialect.Name} timed out after {timeout.TotalSeconds:0}s.",
                stopwatch.Elapsed,
                ServerReachableCriterion,
                $"No response from the server within {timeout.TotalSeconds:0}s.",
                null);
        }
        catch (Exception ex)
        {
            // Unlike ClassifyConnection, a failure here is always reported as Failed; a "Server
            // reachable" criterion becomes just one failed criterion.
            return ClassifyTestFailure(dialect, ex, stopwatch.Elapsed);
        }
    }

    /// <summary>Classifies a failed Test button click, naming the criterion that failed.</summary>
    internal static PluginTestResult ClassifyTestFailure(ISqlEgressDialect dialect, Exception ex, TimeSpan elapsed)
    {
        if (TlsRejectionReason(dialect, ex) is { } reason)
        {
            return PluginTestResult.Failed(
                $"Could not connect to {dialect.Name}.", elapsed, TlsHandshakeCriterion, reason, null);
        }

        // The dialect's classified failure is passed as the single failed criterion, keeping its
        // own name and detail.
        var failure = dialect.ClassifyConnectionFailure(ex);
        return PluginTestResult.Failed(
            $"Could not connect to {dialect.Name}.", elapsed, new[] { failure }, null);
    }
}
