using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Core.Licensing;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Portal.Client;

/// <summary>
/// Drives the Portal connection lifecycle for a component instance: opens the connection once the
/// host has started, announces the instance with a `License Instance` `SendMessage` on a timer,
/// applies licence changes pushed by the Portal, and disconnects when the component stops.
/// </summary>
/// <remarks>
/// <para>
/// The component just registers this service and supplies <see cref="PortalConnectionOptions"/>;
/// the connection itself belongs to <see cref="PortalClient"/>.
/// </para>
/// <para>
/// The service waits on the host's application-started event rather than connecting synchronously
/// in <see cref="StartAsync"/>. A host that never starts simply never opens the connection.
/// </para>
/// <para>
/// <see cref="StopAsync"/> cancels the pending work, unsubscribes from the client's events and
/// disconnects the client.
/// </para>
/// </remarks>
public sealed class PortalConnectionHostedService : IHostedService, IDisposable
{
    private readonly PortalClient _client;
    private readonly ILicenseCache _cache;
    private readonly ILicenseVerifier _verifier;
    private readonly LicenseBundleFileStore? _bundleStore;
    private readonly AnnounceTrigger? _announce;
    private readonly PortalConnectionOptions _options;
    private readonly IServiceProvider _serviceProvider;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly ILogger<PortalConnectionHostedService> _logger;
    private CancellationTokenSource? _lifetimeCts;
    private CancellationTokenRegistration _startedRegistration;
    private Task? _connectTask;
    private Task? _heartbeatLoop;
    private string _instanceId = "";
    private string _version = "";

    public PortalConnectionHostedService(
        PortalClient client,
        ILicenseCache cache,
        ILicenseVerifier verifier,
        IOptions<PortalConnectionOptions> options,
        IServiceProvider serviceProvider,
        IHostApplicationLifetime appLifetime,
        ILogger<PortalConnectionHostedService> logger,
        LicenseBundleFileStore? bundleStore = null,
        AnnounceTrigger? announce = null)
    {
        _client = client;
        _cache = cache;
        _verifier = verifier;
        _bundleStore = bundleStore;
        _announce = announce;
        _options = options.Value;
        _serviceProvider = serviceProvider;
        _appLifetime = appLifetime;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _instanceId = _options.InstanceIdProvider(_serviceProvider);
        // Precedence is the configured Version, then ComponentVersion.Current, then "0.0.0", so
        // the heartbeat never sends an empty version.
        _version = string.IsNullOrEmpty(_options.Version)
            ? (string.IsNullOrEmpty(ComponentVersion.Current) ? "0.0.0" : ComponentVersion.Current)
            : _options.Version;

        // Resolve the licence anchor up front, on the host thread that owns the DI container.
        // The connection is not opened here; it waits for the application to start.
        try
        {
            _ = _serviceProvider.GetService<LicenseDefaults>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("License anchor could not be resolved at startup: {Error}", ex.Message);
        }

        _client.OnInstanceChanged += HandleInstanceChanged;
        _client.OnLicenseChanged += HandleLicenseChanged;
        _client.OnLicenseSyncComplete += HandleLicenseSyncComplete;
        _client.OnConnected += HandleConnected;

        _lifetimeCts = new CancellationTokenSource();
        // Register runs the callback at once if the host has already started. Task.Run keeps the
        // connect attempt off the thread raising ApplicationStarted.
        _startedRegistration = _appLifetime.ApplicationStarted.Register(() =>
        {
            _connectTask = Task.Run(() => _client.ConnectAsync(_lifetimeCts.Token));
        });

        if (_options.EmitIdentityHeartbeat)
        {
            // The loop starts now, not at ApplicationStarted, so its first send can come before
            // the connection opens; that failure is only logged.
            _heartbeatLoop = Task.Run(() => RunIdentityHeartbeatLoopAsync(_lifetimeCts.Token));
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Dropping the registration first stops a late ApplicationStarted from starting a connect
        // after shutdown has begun.
        _startedRegistration.Dispose();

        // Cancel before awaiting, or the connect task and heartbeat loop could keep StopAsync
        // waiting indefinitely.
        _lifetimeCts?.Cancel();

        try
        {
            if (_connectTask is not null)
            {
                await _connectTask;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Portal connect task ended with: {Error}", ex.Message);
        }

        try
        {
            if (_heartbeatLoop is not null)
            {
                await _heartbeatLoop;
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Handlers are detached before disconnecting, so events raised during teardown no longer
        // reach the cache or bundle store.
        _client.OnInstanceChanged -= HandleInstanceChanged;
        _client.OnLicenseChanged -= HandleLicenseChanged;
        _client.OnLicenseSyncComplete -= HandleLicenseSyncComplete;
        _client.OnConnected -= HandleConnected;

        await _client.DisconnectAsync();
    }

    /// <summary>
    /// Re-announces the instance on its own cadence for the whole of its working lifetime, or
    /// sooner whenever the announce trigger is signalled.
    /// </summary>
    private async Task RunIdentityHeartbeatLoopAsync(CancellationToken ct)
    {
        // With no trigger registered the detached subscription is used, and each wait runs the
        // full cadence.
        var announce = _announce?.Subscribe() ?? AnnounceSubscription.Detached();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Sending before waiting makes the first announcement immediate rather than one
                // cadence after start.
                await SendIdentityHeartbeatAsync(ct);

                try
                {
                    // The cadence is the fallback. A signal cuts it short, so a component announces
                    // at the moment it is asked to rather than up to a day later.
                    await announce.WaitAsync(_options.IdentityHeartbeatCadence, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            announce?.Dispose();
        }
    }

    /// <summary>
    /// Re-announces once a link that had not yet succeeded opens.
    /// </summary>
    private void HandleConnected(bool recovered)
    {
        // Only a connection that opens after failed attempts re-announces; a first-try success
        // relies on the loop's own send.
        if (!recovered || _announce is null)
        {
            return;
        }

        // The log is written only when Signal reports true.
        if (_announce.Signal())
        {
            _logger.LogInformation("{Component} reached its host after failed attempts; announcing itself again", _options.Component);
        }
    }

    private async Task SendIdentityHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            // Fall back to the machine name when no identity is known yet.
            var identity = _serviceProvider.GetService<InstanceIdentitySnapshot>();
            var name = identity?.Info is { } info
                ? info.DisplayName(_options.Component)
                : System.Environment.MachineName;

            var properties = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["SN"] = _instanceId,
                ["Type"] = _options.Component,
                ["Name"] = name,
            };
            // "O" is the round-trip ISO 8601 format, so the timestamp keeps its full precision and
            // kind.
            if (identity?.Created is { } created)
                properties["Created"] = created.ToString("O");

            var payload = new MessagePayloadDto
            {
                Timestamp = DateTime.UtcNow,
                Product = "Selravo",
                Component = _options.Component,
                Instance = _instanceId,
                Version = _version,
                Message = "License Instance",
                Properties = properties,
            };

            await _client.SendMessageAsync(payload, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{Component} failed to send identity heartbeat: {Error}", _options.Component, ex.Message);
        }
    }

    private void HandleInstanceChanged(InstanceDto dto, ChangeType changeType)
    {
        _logger.LogInformation("{Component} received InstanceChanged ({Change}) for {InstanceId}",
            _options.Component, changeType, dto.InstanceId);
    }

    internal void HandleLicenseChanged(LicenseJwtDto envelope, ChangeType changeType)
    {
        if (changeType == ChangeType.Deleted)
        {
            // A deletion carries no JWT - apply it by Id.
            // Guard without Id - removing by an empty Id would apply nothing.
            if (string.IsNullOrEmpty(envelope.License.Id))
            {
                _logger.LogWarning("{Component} rejecting LicenseChanged (Deleted) with no License.Id - nothing to remove", _options.Component);
                return;
            }
            // A deletion is applied with an empty JWT and an issued-at of 0, since there is no
            // token to take them from.
            _cache.Apply(envelope.License, string.Empty, 0L, changeType);
            _logger.LogInformation("{Component} applied LicenseChanged ({Change}) for {InstanceId}: license {LicenseId}, type {LicenseType}, expiry {ExpiryDate:u}",
                _options.Component, changeType, envelope.License.InstanceId, envelope.License.Id, envelope.License.LicenseType, envelope.License.ExpiryDate);
            Persist();
            return;
        }

        // Any other change must carry a JWT that verifies for this instance and component.
        var result = _verifier.Verify(envelope.Jwt, _instanceId, _options.Component);
        if (!result.IsValid)
        {
            _logger.LogWarning(
                "{Component} rejecting LicenseChanged for {InstanceId}: {Error}",
                _options.Component, envelope.License.InstanceId, result.Error);
            return;
        }

        // The envelope's outer License.Id is just a delivery hint; the verified JWT's licence is
        // what gets cached, so a mismatch between the two is rejected.
        if (result.License.Value.Id != envelope.License.Id)
        {
            _logger.LogWarning("{Component} LicenseJwtDto envelope License.Id ({Hint}) does not match verified JWT License.Id ({Jwt}) - rejecting",
                _options.Component, envelope.License.Id, result.License.Value.Id);
            return;
        }

        var verified = result.License.Value;
        // A token with no issued-at claim is cached with 0.
        _cache.Apply(verified, envelope.Jwt, result.IssuedAtUnix.GetValueOrDefault(), changeType);
        _logger.LogInformation("{Component} applied LicenseChanged ({Change}) for {InstanceId}: license {LicenseId}, type {LicenseType}, expiry {ExpiryDate:u}",
            _options.Component, changeType, verified.InstanceId, verified.Id, verified.LicenseType, verified.ExpiryDate);
        Persist();
    }

    /// <summary>
    /// Reconciles this component's cache against the hub's complete licence set for its instance:
    /// a licence revoked while this host was away never arrives as an event, so every cached
    /// licence the set lacks is removed here.
    /// </summary>
    internal void HandleLicenseSyncComplete(LicenseSyncCompleteDto summary)
    {
        // A null LicenseIds is treated as an empty set, which removes every cached licence that
        // has an Id. Ids are compared case-sensitively.
        var delivered = new HashSet<string>(summary.LicenseIds ?? Array.Empty<string>(), StringComparer.Ordinal);

        // Materialised with ToList before any removal, so the cache is not changed while it is
        // being enumerated. Cached licences without an Id are never removed here.
        var stale = _cache.All
            .Select(l => l.Id)
            .Where(id => !string.IsNullOrEmpty(id) && !delivered.Contains(id))
            .ToList();

        foreach (var staleId in stale)
        {
            _cache.Apply(new LicenseDto { Id = staleId }, string.Empty, 0L, ChangeType.Deleted);
        }

        if (stale.Count > 0)
        {
            _logger.LogWarning(
                "{Component} reconciled its licences against the hub's complete set for {InstanceId} ({Delivered} delivered): " +
                "removed {Count} licence(s) the hub no longer holds ({LicenseIds}). " +
                "These were revoked while this host was not connected.",
                _options.Component, summary.InstanceId, delivered.Count, stale.Count, string.Join(", ", stale));
        }
        else
        {
            _logger.LogDebug("{Component} licences agree with the hub's complete set for {InstanceId} ({Delivered} delivered)", _options.Component, summary.InstanceId, delivered.Count);
        }

        // Persisted even when nothing was removed, so the saved bundle reflects the latest sync.
        Persist();
    }

    // Save after every cache change, when a bundle store is registered.
    private void Persist()
    {
        _bundleStore?.Save(_cache, DateTime.UtcNow);
    }

    /// <summary>
    /// Only releases the registration and token source; disconnecting is left to StopAsync.
    /// </summary>
    public void Dispose()
    {
        _startedRegistration.Dispose();
        _lifetimeCts?.Dispose();
    }
}
