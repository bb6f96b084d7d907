using System.Net;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>The explicit connection check shared by the Settings pane's button and the egress instance's probe.</summary>
/// <remarks>
/// The check is the hostname-discovery call (<see cref="SnowpipeRestClient.VerifyAsync"/>). It is deliberately
/// NOT part of <see cref="SnowpipeEgressInstance.StartAsync"/>; it runs only when a probe asks for it.
/// </remarks>
internal static class SnowpipeConnectionCheck
{
    /// <summary>
    /// How long a <see cref="PluginConnectionState.Connected"/> result is trusted before the next probe runs
    /// the check again - a successful probe would otherwise chain into a steady stream of Snowpipe calls.
    /// The cache drops on a settings reload, so connection edits still probe immediately.
    /// </summary>
    public static readonly TimeSpan PassTtl = TimeSpan.FromSeconds(60);

    /// <summary>Runs the check once and maps the outcome to a connection result.</summary>
    public static async Task<PluginConnectionResult> CheckAsync(SnowpipeRestClient client,
        SnowpipeConnectionSettings conn, CancellationToken ct)
    {
        // The blank checks run before any network call, so an incomplete form is refused without
        // contacting Snowflake.
        var target = $"Snowflake account '{conn.AccountIdentifier}'";
        if (string.IsNullOrWhiteSpace(conn.AccountIdentifier))
        {
            return PluginConnectionResult.Refused("The Snowflake account identifier is blank.");
        }
        if (string.IsNullOrWhiteSpace(conn.User))
        {
            return PluginConnectionResult.Refused($"The Snowflake user for {target} is blank.");
        }

        try
        {
            await client.VerifyAsync(conn, ct).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;   // never let teardown masquerade as an unreachable verdict
        }
        catch (OperationCanceledException)
        {
            return PluginConnectionResult.Unreachable($"Reaching {target} timed out.");
        }
        catch (SnowflakePrivateKeyFormatException ex)
        {
            return PluginConnectionResult.Refused(
                $"The Snowflake private key for {target} could not be read: {PluginFailure.Clean(ex.Message)}");
        }
        catch (SnowpipeHostnameDiscoveryException ex)
        {
            // 400/401/403/404 mean the control host answered and rejected the account, user or key; any other
            // status is reported as unreachable.
            return ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                                 or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                ? PluginConnectionResult.Refused($"{target} refused the connection: {PluginFailure.Clean(ex.Message)}")
                : PluginConnectionResult.Unreachable($"{target} is not answering: {PluginFailure.Clean(ex.Message)}");
        }
        catch (Exception ex)
        {
            return PluginConnectionResult.Unreachable($"Cannot reach {target}: {PluginFailure.Describe(ex)}");
        }
    }
}
