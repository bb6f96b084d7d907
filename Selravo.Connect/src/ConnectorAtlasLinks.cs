using System.Security.Cryptography;
using System.Text;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;
using PulseHostIdentity = Selravo.Core.Auth.PulseHostIdentity;

namespace Selravo.Connect;

/// <summary>
/// Atlas link governor for the connector. Mirrors the configured Atlases, owning one outbound link
/// per Atlas (the primary alone is live; the rest are idle). Status presents each
/// Atlas as its own <c>Atlas:&lt;id&gt;</c> instance (Name + health) over the framework
/// <see cref="HostLinkStatus"/>.
/// </summary>
public sealed class ConnectorAtlasLinks : IAsyncDisposable
{
    private const string Kind = "Atlas";

    private readonly HostLinkStatus _status;
    private readonly ConnectorWorker _worker;
    private readonly ConfigService _config;
    private readonly Func<PulseHostIdentity?> _hostIdentity;

    public ConnectorAtlasLinks(ConfigService config, ConnectorWorker worker,
                               Microsoft.Extensions.Logging.ILogger<ConnectorAtlasLinks> log,
                               Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
        : this(config, worker, new HostLinkStatus(log), configuration is null ? null : () => PulseConnection.HostIdentity(configuration, "Connect"))
    {
    }

    // The hostIdentity provider is the host's normalized mode-relevant identity (the framework's
    // canonical HostPart). It is folded into the per-Atlas fingerprint, so a host rename while Adaptive
    // rekeys the credential and the retained link reconnects on the new key even though the Atlas link target is unchanged.
    // A null provider means no host identity is bound (tests / legacy), so the Host branch is omitted.
    internal ConnectorAtlasLinks(ConfigService config, ConnectorWorker worker, HostLinkStatus status,
                                 Func<PulseHostIdentity?>? hostIdentity = null)
    {
        _config = config;
        _worker = worker;
        _status = status;
        // A null provider becomes one returning null, so Fingerprint never has to check for a
        // missing delegate.
        _hostIdentity = hostIdentity ?? (() => null);

        // Status changes are re-raised with the same Atlas id for subscribers of this class.
        _status.Changed += id => Changed?.Invoke(id);
        _worker.ConnectionReported += OnWorkerReported;
        _config.ConfigChanged += OnConfigChanged;
    }

    /// <summary>Per-Atlas status changed (sustained health); used to push SignalR status.</summary>
    public event Action<string>? Changed;

    public void Start()
    {
        // Sync runs before the status tracker starts, so the first published status already
        // reflects the configured Atlases.
        Sync();
        _status.Start();
    }

    public PluginInstanceStatus Status(string atlasId) => _status.Status(atlasId);

    private void OnConfigChanged(object? sender, EventArgs e) => Sync();

    private void OnWorkerReported(PluginConnectionResult result)
    {
        var primary = _worker.PrimaryKey;
        // Worker results carry no Atlas id, so they are credited to whichever Atlas is primary at
        // report time; with no primary they are dropped.
        if (primary is not null) _status.Report(primary, result);
    }

    // Reconcile the live link set to the configured Atlases: the primary is the single live link
    // (re-pointed/rekeyed in place by its fingerprint); the rest are idle.
    // Removed Atlases are untracked.
    private void Sync()
    {
        var atlases = _config.Atlases;
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in atlases)
        {
            keep.Add(t.Id);
            var name = ConnectorWorker.TargetLabel(t.Name, t.Id);
            // Ordinal match against the worker's current primary key; if PrimaryKey is null, every
            // Atlas is shown idle and none is tracked live.
            if (string.Equals(t.Id, _worker.PrimaryKey, StringComparison.Ordinal))
                _status.Track(t.Id, Kind, name, _worker, Fingerprint(t, _hostIdentity()));
            else
                _status.Idle(t.Id, Kind, name);
        }

        // Any tracked id no longer configured is untracked, so a removed Atlas stops reporting
        // status after the next config change.
        foreach (var id in _status.Ids)
            if (!keep.Contains(id)) _status.Untrack(id);
    }

    // Link-relevant identity for one Atlas: target + its own credential mode/client_id/secret/IdP, plus the host's
    // mode-relevant identity (hostIdentity.HostPart for the target's mode) so a rename while Adaptive
    // rekeys the credential and the retained Live Link reconnects. Changing any (incl. mode/secret/host) rekeys that link.
    internal static string Fingerprint(AtlasConfig target, PulseHostIdentity? host)
    {
        var auth = target.Auth;
        // Fields are joined with '\n' in a fixed order, so a change to any of them, or to their
        // order, yields a new hash and rekeys the link. A null Auth or IdP contributes empty
        // segments rather than failing.
        var fp = string.Join('\n',
            target.Host, target.Port, target.UseTls,
            auth?.Mode, auth?.ClientId, auth?.ClientSecret,
            auth?.IdP?.Host, auth?.IdP?.Port, auth?.IdP?.UseTls,
            ConnectionAuthFingerprint.HostPart(auth?.Mode ?? ConnectionAuthMode.Off, host));
        // Only the SHA-256 hex digest leaves this method, so the client secret never appears in
        // the fingerprint string that is compared.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fp)));
    }

    public ValueTask DisposeAsync()
    {
        _worker.ConnectionReported -= OnWorkerReported;
        _config.ConfigChanged -= OnConfigChanged;
        return _status.DisposeAsync();
    }
}
