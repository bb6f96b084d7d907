using System.Collections.Concurrent;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Holds the active MCP client connections and the AI tools they expose. One client per server,
/// shared across all sessions; each tool is wrapped in <see cref="McpToolInvocationWrapper"/>.
/// </summary>
public sealed class McpClientRegistry : IAsyncDisposable
{
    private readonly IAgentRegistry _agentRegistry;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<McpClientRegistry> _logger;
    private readonly AgentResilienceOptions _resilienceOptions;
    private readonly IMcpServerConnector _connector;
    /// <summary>
    /// Keys compare case-insensitively, so "Docs" and "docs" share one client, one tool list and
    /// one state entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAsyncDisposable> _clients = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IReadOnlyList<AITool>> _toolsByServer = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, McpConnectionState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Read outside the lock as a fast path; the second check under the lock stops two concurrent
    /// first callers from both running the initial pass.
    /// </summary>
    private bool _initialized;

    public McpClientRegistry(IAgentRegistry agentRegistry, ILoggerFactory loggerFactory, ILogger<McpClientRegistry> logger, AgentResilienceOptions resilienceOptions, IMcpServerConnector connector)
    {
        _agentRegistry = agentRegistry;
        _loggerFactory = loggerFactory;
        _logger = logger;
        _resilienceOptions = resilienceOptions;
        _connector = connector;
    }

    /// <summary>True once the first <see cref="InitializeAsync"/> pass has completed — even if every server failed.</summary>
    public bool IsInitialized => _initialized;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_initialized) return;

        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;

            // A server that fails here is left Unavailable and is still counted as initialized, so
            // callers never wait on servers that cannot be reached.
            await ReconnectPendingServersAsync(ct).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Background loop: runs the initial pass, then every
    /// <see cref="AgentResilienceOptions.McpReconnectBackoffInterval"/> retries any server that is
    /// not currently <see cref="McpConnectionState.Connected"/>. A server is moved to
    /// <see cref="McpConnectionState.Unavailable"/> when one of its tool calls fails in
    /// <see cref="McpToolInvocationWrapper"/>; this loop is what walks it back.
    /// </summary>
    public async Task RunReconnectLoopAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false);
        // The first retry comes one full interval after the initial pass, because PeriodicTimer
        // does not tick immediately.
        using var timer = new PeriodicTimer(_resilienceOptions.McpReconnectBackoffInterval);
        // Ends by throwing OperationCanceledException when ct is cancelled, either while waiting
        // for a tick or during a reconnect pass.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            await ReconnectPendingServersAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Discovers MCP configs from the registered agent manifests and connects anything not
    /// currently connected. Safe to re-run; connected servers are left alone.
    /// </summary>
    public async Task ReconnectPendingServersAsync(CancellationToken ct = default)
    {
        // Configs are read again on every pass, so servers declared by agents registered after
        // startup are picked up on the next tick.
        var configs = DiscoverConfigs();
        foreach (var (name, cfg) in configs)
        {
            // Reconnecting and Unavailable servers are both retried; only Connected ones are
            // skipped.
            if (GetConnectionState(name) == McpConnectionState.Connected) continue;
            await ConnectServerAsync(name, cfg, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the tools the named MCP server exposes, or sets <paramref name="tools"/> to an empty array
    /// and returns false if the server is unknown. Tools are already wrapped in
    /// <see cref="McpToolInvocationWrapper"/> and carry the per-server failure callback that moves the
    /// connection to <see cref="McpConnectionState.Unavailable"/>.
    /// </summary>
    public bool TryGetServerTools(string serverName, out IReadOnlyList<AITool> tools)
    {
        if (_toolsByServer.TryGetValue(serverName, out var t))
        {
            tools = t;
            return true;
        }
        tools = Array.Empty<AITool>();
        return false;
    }

    public IEnumerable<(string Server, AITool Tool)> GetAllTools()
    {
        foreach (var (server, tools) in _toolsByServer)
            foreach (var tool in tools)
                yield return (server, tool);
    }

    /// <summary>Names of all servers that have registered tools.</summary>
    public IReadOnlyCollection<string> ServerNames => _toolsByServer.Keys.ToList();

    /// <summary>
    /// Reports the connection state for <paramref name="serverName"/> as last observed. Unknown
    /// names return <see cref="McpConnectionState.Unavailable"/>.
    /// </summary>
    public McpConnectionState GetConnectionState(string serverName)
        => _states.TryGetValue(serverName, out var state) ? state : McpConnectionState.Unavailable;

    public async ValueTask DisposeAsync()
    {
        // Only the clients are disposed; the wrapped tools already handed out still hold their
        // failure callbacks into this registry.
        foreach (var client in _clients.Values)
        {
            try
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing MCP client");
            }
        }
        _clients.Clear();
        _toolsByServer.Clear();
        _states.Clear();
        _initLock.Dispose();
    }

    /// <summary>
    /// Collects MCP server configs from every manifest currently registered with <see cref="IAgentRegistry"/>,
    /// deduplicated by server name (first wins).
    /// </summary>
    private Dictionary<string, McpServerConfig> DiscoverConfigs()
    {
        var configs = new Dictionary<string, McpServerConfig>(StringComparer.OrdinalIgnoreCase);

        foreach (var manifest in _agentRegistry.GetAvailableAgents())
        {
            foreach (var cfg in manifest.McpServers)
            {
                // First manifest wins: a second agent that declares the same name with a different
                // config is ignored, and the match is case-insensitive.
                configs.TryAdd(cfg.Name, cfg);
            }
        }

        return configs;
    }

    /// <summary>
    /// Opens the MCP client connection and sets <see cref="_toolsByServer"/> on success. Sets
    /// <see cref="McpConnectionState.Unavailable"/> on failure with the cause logged. Does not
    /// throw — caller continues with any other servers it is connecting.
    /// </summary>
    private async Task ConnectServerAsync(string name, McpServerConfig cfg, CancellationToken ct)
    {
        // The state is set before the await, so a concurrent GetConnectionState sees Reconnecting
        // instead of a stale Connected or Unavailable.
        SetState(name, McpConnectionState.Reconnecting);

        try
        {
            var connection = await _connector.ConnectAsync(name, cfg, ct).ConfigureAwait(false);

            // Replaces any prior client for the same server. Dispose the old one so it doesn't
            // leak on reconnect.
            if (_clients.TryRemove(name, out var oldClient))
            {
                // Fire-and-forget: a slow or hanging dispose of the old client must not hold up
                // registering the new one.
                _ = DisposeQuietlyAsync(oldClient, name);
            }

            var timeout = _resilienceOptions.ResolveToolCallTimeout(cfg.ToolTimeoutSeconds);
            var toolLogger = _loggerFactory.CreateLogger<McpToolInvocationWrapper>();
            // The client is stored before the tools and the state, so the state only reads
            // Connected once the client and its tool list are both in place.
            _clients[name] = connection.Client;
            _toolsByServer[name] = connection.Tools
                .Select(t => McpToolInvocationWrapper.Wrap(t, name, timeout, toolLogger, cause => MarkServerFailed(name, cause)))
                .Cast<AITool>()
                .ToList();
            SetState(name, McpConnectionState.Connected);
            _logger.LogInformation("Registered MCP server '{Name}' with {Count} tools", name, connection.Tools.Count);
        }
        catch (Exception ex)
        {
            // The previous client and tools are kept, so tools from an earlier connection stay
            // listed while the server is Unavailable.
            SetState(name, McpConnectionState.Unavailable, cause: ex.Message);
            _logger.LogError(ex, "Failed to connect MCP server '{Name}'. Will retry on the reconnect loop.", name);
        }
    }

    /// <summary>
    /// Moves a server to <see cref="McpConnectionState.Unavailable"/> and disposes its
    /// (possibly dead) client so the reconnect loop picks it up again.
    /// </summary>
    private void MarkServerFailed(string name, string cause)
    {
        // The check and the set are not atomic; concurrent failures can both pass this check, but
        // TryRemove lets only one of them dispose the client.
        if (GetConnectionState(name) == McpConnectionState.Unavailable)
        {
            return; // already recorded — avoid repeated logging and client churn
        }
        SetState(name, McpConnectionState.Unavailable, cause);
        if (_clients.TryRemove(name, out var oldClient))
        {
            _ = DisposeQuietlyAsync(oldClient, name);
        }
    }

    private async Task DisposeQuietlyAsync(IAsyncDisposable client, string serverName)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing MCP client for server '{Name}'", serverName);
        }
    }

    private void SetState(string name, McpConnectionState newState, string? cause = null)
    {
        // firstTime makes the very first state for a server always log, even when it matches the
        // default that GetConnectionState reports.
        var firstTime = !_states.TryGetValue(name, out var previous);
        _states[name] = newState;

        // The state is stored before this check, so repeated identical states are kept but not
        // logged again.
        if (!firstTime && previous == newState) return;

        var causeText = cause is null ? string.Empty : $" — {cause}";
        var level = newState == McpConnectionState.Unavailable ? LogLevel.Warning : LogLevel.Information;
        if (level >= LogLevel.Warning)
            _logger.LogWarning("MCP server '{Server}' connection state: {From} -> {To}{Cause}",
                name, firstTime ? "(new)" : previous.ToString(), newState, causeText);
        else
            _logger.LogInformation("MCP server '{Server}' connection state: {From} -> {To}{Cause}",
                name, firstTime ? "(new)" : previous.ToString(), newState, causeText);
    }
}
