using System.Collections.Concurrent;
using System.Security.Cryptography;
using MediatR;
using Selravo.Collector.Application.Historians;
using Selravo.Core.Auth;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Collector;

/// <summary>
/// The collector-side view of every configured historian's link.
///
/// A historian some active worker points at gets a probe that holds a live client open
/// and reports what it sees through the shared <see cref="HostLinkStatus"/> core. One no
/// active worker points at is reported idle rather than dialled, and one no longer
/// configured is untracked.
/// </summary>
public sealed class CollectorHistorianLinks : IAsyncDisposable
{
    // Must match HistorianStatusClient.LinkKind: the client surfaces the same
    // role under one identity.
    private const string Kind = "Historian";

    private readonly ConfigService _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly HostLinkStatus _status;
    private readonly ConcurrentDictionary<string, HistorianLinkProbe> _probes = new(StringComparer.Ordinal);
    private readonly Lock _sync = new();
    private readonly IPublisher? _publisher;
    private readonly Func<HistorianConfig, Func<PulseHostIdentity>, ILogger, IHistorianLinkProbeClient>
        _clientFactory;

    public CollectorHistorianLinks(ConfigService config, ILoggerFactory loggerFactory, IPublisher? publisher = null)
        : this(config, loggerFactory,
            new HostLinkStatus(
                loggerFactory.CreateLogger<CollectorHistorianLinks>(),
                null,
                null,
                null),
            publisher,
            null)
    {
    }

    internal CollectorHistorianLinks(
        ConfigService config,
        ILoggerFactory loggerFactory,
        HostLinkStatus status,
        IPublisher? publisher,
        Func<HistorianConfig, Func<PulseHostIdentity>, ILogger, IHistorianLinkProbeClient>? clientFactory)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        _status = status;
        _publisher = publisher;
        _clientFactory = clientFactory ?? HistorianLinkProbeClient.Create;
        // Both subscriptions are removed in DisposeAsync; a constructed instance stays attached to
        // the config until then.
        _status.Changed += OnStatusChanged;
        _config.ConfigChanged += OnConfigChanged;
    }

    /// <summary>A link's state changed; the observability API watches this to push.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Tracks the configured historians and starts probing them. The live workers are the
    /// input that decides which historians are in use.
    /// </summary>
    public void Start()
    {
        Sync();
        _status.Start();
    }

    public PluginInstanceStatus Status(string historianId) => _status.Status(historianId);

    private void OnConfigChanged(object? sender, EventArgs e) => Sync();

    private void OnStatusChanged(string id)
    {
        Changed?.Invoke(id);
        // Publish is not awaited, so a failing handler does not hold up the status event.
        _publisher?.Publish(new HistorianStatusChangedNotification(id));
    }

    // Reconciles the tracked set with the configured historians and the live workers: every
    // historian some active worker points at gets a probe under the identity the
    // status client surfaces it as; an unused one is reported idle and loses its probe;
    // anything still tracked for a historian config no longer holds is dropped too.
    internal void Sync()
    {
        // Config events can arrive concurrently with Start; the lock keeps the probe map and
        // tracked set consistent across one reconcile.
        using var _ = _sync.EnterScope();

        var historians = _config.Historians;
        var collectors = _config.Collectors;
        var host = _config.HostIdentity();
        var configured = new HashSet<string>(StringComparer.Ordinal);

        foreach (var historian in historians)
        {
            configured.Add(historian.Id);
            // A historian with an empty name is labelled by its id.
            var label = HistorianLinkAuth.Label(historian.Name.Length > 0 ? historian.Name : historian.Id);

            var inUse = collectors.Any(c =>
                c.Active && c.Historians is { } links && links.Any(l => l.Id == historian.Id));
            if (!inUse)
            {
                // No worker points here: nothing of this host's comes this way, so
                // report the fact rather than dialling an endpoint nothing uses. A
                // probe still tracked loses its client; Idle replaces its state.
                _status.Idle(historian.Id, Kind, label);
                DropProbe(historian.Id);
                continue;
            }

            // The fingerprint covers the auth block too, so a changed credential or cert
            // retargets the probe just as a changed endpoint does.
            var fingerprint = Fingerprint(historian, host);
            // A probe is rebuilt when the endpoint, auth, host identity or label changes;
            // otherwise the existing client is reused.
            if (!_probes.TryGetValue(historian.Id, out var probe)
                || probe.Fingerprint != fingerprint
                || probe.Label != label)
            {
                DropProbe(historian.Id);
                probe = new HistorianLinkProbe(
                    historian,
                    label,
                    fingerprint,
                    _config.HostIdentity,
                    _loggerFactory.CreateLogger<HistorianLinkProbe>(),
                    _clientFactory);
                _probes[historian.Id] = probe;
            }

            _status.Track(historian.Id, Kind, label, probe, fingerprint);
        }

        // Runs after every configured historian was Idle'd or Tracked, so only ids config no
        // longer lists are untracked here.
        foreach (var id in _status.Ids)
        {
            if (!configured.Contains(id))
            {
                _status.Untrack(id);
                DropProbe(id);
            }
        }
    }

    private void DropProbe(string id)
    {
        if (_probes.TryRemove(id, out var probe))
        {
            // Disposal is not awaited so Sync can finish inside the lock; a failure there is not
            // observed.
            probe.DisposeAsync().AsTask();
        }
    }

    // Every input to the probe's client: the endpoint AND the whole auth block, so
    // editing a historian's credential or token cert retargets the live client.
    private static string Fingerprint(HistorianConfig h, PulseHostIdentity host)
    {
        // The unit separator keeps adjacent fields from merging, so host "a1" with port 2 and host
        // "a" with port 12 hash differently.
        const char sep = (char)31;
        return Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                string.Join(sep, h.Host, h.Port, h.UseTls, HistorianLinkAuth.Fingerprint(h.Auth, host)))));
    }

    public async ValueTask DisposeAsync()
    {
        _config.ConfigChanged -= OnConfigChanged;
        _status.Changed -= OnStatusChanged;
        // The status core is shut down before the probes are dropped.
        await _status.DisposeAsync().ConfigureAwait(false);
        foreach (var id in _probes.Keys.ToArray())
        {
            DropProbe(id);
        }
    }
}

/// <summary>
/// The probe's real client: a historian client it keeps authenticated, behind the
/// <see cref="IHistorianLinkProbeClient"/> interface the probe talks to.
/// </summary>
internal sealed class HistorianLinkProbeClient : IHistorianLinkProbeClient, IAsyncDisposable
{
    private readonly Selravo.Historian.Client.Client _client;

    public HistorianLinkProbeClient(Selravo.Historian.Client.Client client)
    {
        _client = client;
    }

    public static IHistorianLinkProbeClient Create(
        HistorianConfig historian,
        Func<PulseHostIdentity> hostIdentity,
        ILogger logger)
    {
        var config = new Selravo.Historian.Client.ClientConfig
        {
            Host = historian.Host,
            Port = historian.Port,
            UseTls = historian.UseTls,
            Auth = historian.Auth,
        };
        // The client name embeds the historian id, so each probe's client is distinct per
        // historian.
        return new HistorianLinkProbeClient(new Selravo.Historian.Client.Client(
            config, $"link-check-{historian.Id}", logger, hostIdentity,
            HistorianLinkAuth.ConnectionName(historian.Name.Length > 0 ? historian.Name : historian.Id)));
    }

    public Task EnsureAuthenticatedAsync(CancellationToken cancellationToken) =>
        _client.EnsureAuthenticatedAsync(cancellationToken);

    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
