using System.Collections.Concurrent;
using Microsoft.Extensions.Primitives;
using Selravo.Core.Auth;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Bridge;

/// <summary>
/// The Bridge's link to its Atlas, presented as one <c>Atlas</c> status over the framework
/// <see cref="HostLinkStatus"/>, like the other hosts' Atlas links. The value-hub pool reports
/// each world connection's (branch/domain) edges here; the link's health is the worst of them,
/// and the link is idle while no world connection is open.
/// A change of the stored Atlas connection settings raises <see cref="SettingsChanged"/> so the
/// pool reconnects with them.
/// </summary>
public sealed class BridgeAtlasLink : IConnectablePlugin, IAsyncDisposable
{
    private const string Id = "Atlas";
    private const string Kind = "Atlas";

    private readonly HostLinkStatus _status;
    private readonly Func<ConnectionAuthResult?> _currentAuth;
    private readonly ConcurrentDictionary<string, PluginConnectionResult> _worlds = new(StringComparer.Ordinal);
    private readonly IDisposable? _reload;
    private string _fingerprint;

    public BridgeAtlasLink(IConfiguration configuration, ILogger<BridgeAtlasLink> log, AtlasClientFactory? factory = null)
    {
        _currentAuth = () => factory?.TokenHandler.CurrentResult();
        _status = new HostLinkStatus(log);
        _status.Changed += _ => Changed?.Invoke();
        // Idle until a world connection opens: with none, nothing talks to Atlas.
        _status.Idle(Id, Kind, AtlasClientFactory.Connection);
        _status.Start();

        _fingerprint = Fingerprint(configuration);
        _reload = ChangeToken.OnChange(configuration.GetReloadToken, () =>
        {
            var next = Fingerprint(configuration);
            if (string.Equals(next, Interlocked.Exchange(ref _fingerprint, next), StringComparison.Ordinal))
                return;
            SettingsChanged?.Invoke();
        });
    }

    /// <summary>The link's status changed.</summary>
    public event Action? Changed;

    /// <summary>The stored Atlas connection settings changed.</summary>
    public event Action? SettingsChanged;

    public PluginInstanceStatus Status => _status.Status(Id);

    /// <summary>Classifies an Atlas failure with no token result at hand.</summary>
    public static ConnectionFailure Classify(Exception failure) => Classify(failure, null);

    /// <summary>Classifies an Atlas failure, told whether this connection sent a token.</summary>
    public static ConnectionFailure Classify(Exception failure, ConnectionAuthResult? auth)
        => ConnectionFailureClassifier.Classify(failure, "Atlas", AtlasClientFactory.Connection,
            AtlasClientFactory.Page, auth?.SendsToken, auth?.HostSignInOff ?? false);

    public void WorldConnected(string key) => Set(key, PluginConnectionResult.Connected);

    public void WorldReconnecting(string key, Exception? ex)
        => Set(key, PluginConnectionResult.Connecting(ex is null ? null : Classify(ex, _currentAuth()).Reason));

    public void WorldRestarting(string key) => Set(key, PluginConnectionResult.Connecting());

    public void WorldFailed(string key, Exception? ex)
        => Set(key, ex is null
            ? PluginConnectionResult.Unreachable($"{AtlasClientFactory.Connection}: the connection to Atlas closed.")
            : Classify(ex, _currentAuth()).ToResult());

    public void WorldReleased(string key)
    {
        lock (_worlds)
        {
            _worlds.TryRemove(key, out _);
            if (_worlds.IsEmpty)
                _status.Idle(Id, Kind, AtlasClientFactory.Connection);
            else
                _status.Report(Id, Aggregate());
        }
    }

    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        => Task.FromResult(Aggregate());

    private void Set(string key, PluginConnectionResult result)
    {
        lock (_worlds)
        {
            if (_worlds.IsEmpty)
                _status.Track(Id, Kind, AtlasClientFactory.Connection, this);
            _worlds[key] = result;
            _status.Report(Id, Aggregate());
        }
    }

    // Worst first: a failure (a refusal before an unreachable host), then a world still
    // connecting; all connected is connected; no world open is nothing to check.
    private PluginConnectionResult Aggregate()
    {
        var worlds = _worlds.Values.ToArray();
        if (worlds.Length == 0)
            return new PluginConnectionResult(PluginConnectionState.NotChecked);
        return worlds.FirstOrDefault(w => w is { State: PluginConnectionState.Failed, Definitive: true })
               ?? worlds.FirstOrDefault(w => w.State == PluginConnectionState.Failed)
               ?? worlds.FirstOrDefault(w => w.State != PluginConnectionState.Connected)
               ?? PluginConnectionResult.Connected;
    }

    private static string Fingerprint(IConfiguration configuration)
        => string.Join('\n', configuration.GetSection("Atlas").AsEnumerable()
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value));

    public ValueTask DisposeAsync()
    {
        _reload?.Dispose();
        return _status.DisposeAsync();
    }
}
