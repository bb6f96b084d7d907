using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Wraps an MCP-provided <see cref="AIFunction"/> so that each invocation is logged, optionally
/// bounded by a timeout, and reported to a failure callback when it fails. Failures are returned
/// to the model as a diagnostic message instead of being thrown.
/// </summary>
public sealed class McpToolInvocationWrapper : DelegatingAIFunction
{
    private readonly string _serverName;
    private readonly TimeSpan? _timeout;
    private readonly ILogger _logger;

    // Invoked on every tool-call failure (timeout or exception) so the McpClientRegistry
    // can demote the wrapping server to McpConnectionState.Unavailable until the reconnect
    // loop promotes it back. Null when not supplied.
    private readonly Action<string>? _onFailure;

    private McpToolInvocationWrapper(
        AIFunction inner,
        string serverName,
        TimeSpan? timeout,
        ILogger logger,
        Action<string>? onFailure) : base(inner)
    {
        _serverName = serverName;
        _timeout = timeout;
        _logger = logger;
        _onFailure = onFailure;
    }

    /// <summary>
    /// Creates a logging, timeout-enforcing, failure-recording wrapper around the supplied AIFunction.
    /// Pass <paramref name="timeout"/> as null to let the call run until the caller cancels.
    /// Pass <paramref name="onFailure"/> to be notified on every tool-call failure (the registry uses
    /// this to move the wrapping server to <c>Unavailable</c>).
    /// </summary>
    public static AIFunction Wrap(
        AIFunction inner,
        string serverName,
        TimeSpan? timeout,
        ILogger logger,
        Action<string>? onFailure = null)
        => new McpToolInvocationWrapper(inner, serverName, timeout, logger, onFailure);

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken)
    {
        var duration = Stopwatch.StartNew();
        // The linked source is created only when a timeout is set, so calls with no timeout depend
        // only on the caller's token.
        using var linkedCts = _timeout is not null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : null;
        if (linkedCts is not null)
        {
            linkedCts.CancelAfter(_timeout!.Value);
        }
        var invokeToken = linkedCts?.Token ?? cancellationToken;

        try
        {
            var result = await InnerFunction.InvokeAsync(arguments, invokeToken).ConfigureAwait(false);
            _logger.LogDebug("MCP tool call succeeded: server={Server} tool={Tool} durationMs={DurationMs}",
                _serverName, InnerFunction.Name, duration.Elapsed.TotalMilliseconds);
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancelled. Do not report a failure for the server.
            _logger.LogDebug("MCP tool call cancelled by caller: server={Server} tool={Tool} durationMs={DurationMs}",
                _serverName, InnerFunction.Name, duration.Elapsed.TotalMilliseconds);
            throw;
        }
        catch (OperationCanceledException) when (_timeout is not null)
        {
            var cause = string.Create(
                CultureInfo.InvariantCulture,
                $"Timed out after {_timeout.Value.TotalSeconds:0.###}s calling MCP server '{_serverName}'");
            var diagnosticMessage = $"[tool '{InnerFunction.Name}' failed] {cause}";
            _logger.LogWarning("MCP tool call timed out: server={Server} tool={Tool} durationMs={DurationMs} cause={Cause}",
                _serverName, InnerFunction.Name, duration.Elapsed.TotalMilliseconds, cause);
            _onFailure?.Invoke(cause);
            return diagnosticMessage;
        }
        catch (Exception ex)
        {
            var cause = $"{ex.GetType().Name}: {ex.Message}";
            var diagnosticMessage = $"[tool '{InnerFunction.Name}' failed] {cause}";
            _logger.LogWarning(ex, "MCP tool call failed: server={Server} tool={Tool} durationMs={DurationMs} cause={Cause}",
                _serverName, InnerFunction.Name, duration.Elapsed.TotalMilliseconds, cause);
            _onFailure?.Invoke(cause);
            return diagnosticMessage;
        }
    }
}
