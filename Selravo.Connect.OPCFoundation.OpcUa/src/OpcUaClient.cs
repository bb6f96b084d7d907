using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;

namespace Selravo.Connect.OPCFoundation.OpcUa;

/// <summary>
/// Thin wrapper over the OPC Foundation .NET Standard client: connects (with keep-alive driven
/// reconnect), browses the variable tree, reads current and historical values and manages a
/// subscription of monitored items. Certificates live in stores under a local certificates path
/// (see <see cref="OpcUaCertificateStores"/>).
/// </summary>
public sealed class OpcUaClient : IOpcUaClient, IAsyncDisposable
{
    private const string StoreTypeDirectory = "Directory";

    private readonly OpcUaOptions _opts;
    private readonly ILogger _log;
    private readonly string _certificatesPath;

    private ISession? _session;
    private Subscription? _subscription;
    private SessionReconnectHandler? _reconnectHandler;
    private volatile bool _reconnecting;
    private readonly SemaphoreSlim _gate = new(1, 1);        // serializes subscription ops
    private readonly SemaphoreSlim _connectGate = new(1, 1); // serializes ConnectAsync (no parallel dial)
    private readonly Dictionary<string, MonitoredItem> _monitored = new(StringComparer.Ordinal);

    /// <param name="certificatesPath">
    /// Root path under which the default certificate stores are placed
    /// (see <see cref="OpcUaCertificateStores"/>).
    /// </param>
    public OpcUaClient(OpcUaOptions opts, ILogger log, string certificatesPath)
    {
        _opts = opts;
        _log = log;
        _certificatesPath = certificatesPath;
    }

    public event Action<OpcUaSample>? ValueChanged;

    public bool IsConnected => _session is { Connected: true };

    /// <summary>True while the lost-keep-alive reconnect handler is attempting to recover the session.</summary>
    public bool IsReconnecting => _reconnecting;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Fast path before taking the lock (a concurrent caller may already be connecting).
        if (IsConnected) return;

        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This repeat check inside the lock keeps two callers from each dialling a session.
            if (IsConnected) return;     // a concurrent caller connected while we waited
            await ConnectCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        ApplicationConfiguration configuration = CreateApplicationConfiguration();
        var appInstance = new ApplicationInstance
        {
            ApplicationName = "Selravo Connector OPCUA",
            ApplicationType = ApplicationType.Client,
            ApplicationConfiguration = configuration
        };
        // Checks the application instance certificate (non-silent, minimum key size 2048).
        await appInstance.CheckApplicationInstanceCertificate(false, minimumKeySize: 2048).ConfigureAwait(false);

        string securityPolicy = ResolveSecurityPolicy();
        MessageSecurityMode mode = ResolveSecurityMode(securityPolicy);

        // A null, empty or whitespace username means an anonymous identity, and the password is
        // then not used.
        var identity = string.IsNullOrWhiteSpace(_opts.Username)
            ? new UserIdentity()                                 // anonymous
            : new UserIdentity(_opts.Username, _opts.Password);

        EndpointDescription endpoint = CoreClientUtils.SelectEndpoint(
            configuration,
            _opts.Url,
            useSecurity: securityPolicy != SecurityPolicies.None);
        // SelectEndpoint only chooses between secure and non-secure endpoints. The configured
        // policy and mode are then forced onto the chosen endpoint.
        endpoint.SecurityPolicyUri = securityPolicy;
        endpoint.SecurityMode = mode;
        var configuredEndpoint = new ConfiguredEndpoint(null, endpoint, EndpointConfiguration.Create(configuration));

        ISession session = await ((DefaultSessionFactory)TraceableSessionFactory.Instance).CreateAsync(
            configuration,
            configuredEndpoint,
            updateBeforeConnect: false,
            checkDomain: false,
            sessionName: appInstance.ApplicationName,
            sessionTimeout: _opts.SessionTimeout ?? 60_000,
            identity: identity,
            preferredLocales: null,
            ct: cancellationToken).ConfigureAwait(false);

        // Defaults to 10,000 ms when the option is unset.
        session.KeepAliveInterval = _opts.KeepAlivePeriod ?? 10_000;
        // Keep the subscription on the server across a dropped transport so a reconnect can transfer
        // it instead of rebuilding (DeleteSubscriptionsOnClose false + TransferSubscriptionsOnReconnect).
        session.DeleteSubscriptionsOnClose = false;
        // Subscriptions are kept on the server when the session closes, so a reconnect can
        // transfer them rather than rebuild them.
        session.TransferSubscriptionsOnReconnect = true;
        // A failed keep-alive starts the reconnect handler.
        session.KeepAlive += OnKeepAlive;

        _reconnectHandler?.Dispose();
        // The second argument caps the reconnect back-off and defaults to 15,000 ms.
        _reconnectHandler = new SessionReconnectHandler(
            true,
            (int)(_opts.ReconnectPeriodMaximum ?? 15_000));

        // The new session becomes current before the old one is torn down. A concurrent
        // IsConnected check therefore sees the live session.
        ISession? previous = _session;
        _session = session;

        // Replacing an earlier session: drop the stale Subscription object + tracked items and
        // dispose the old session. The next AddMonitoredItemsAsync creates a fresh subscription
        // on the new session.
        if (previous is not null)
        {
            // Subscription and item changes happen under _gate. Clearing them under the same lock
            // keeps an in-flight Add or Remove from mixing old-session state with the new session.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { _subscription = null; _monitored.Clear(); }
            finally { _gate.Release(); }

            try
            {
                // Detach first so the disposed session cannot raise OnKeepAlive and start a
                // reconnect against it.
                previous.KeepAlive -= OnKeepAlive;
                previous.Dispose();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "OPC UA: disposing the lost session threw.");
            }
        }

        _log.LogInformation("OPC UA session created on {Url}.", _opts.Url);
    }

    /// <summary>
    /// Builds the OPC Foundation <see cref="ApplicationConfiguration"/> — application identity +
    /// the certificate layout (own, trusted issuer, trusted peer and rejected stores, all of
    /// DIRECTORY type, each overridable by options) with <c>AutoAcceptUntrustedCertificates</c>
    /// taken from the options and FALSE when unset.
    /// </summary>
    private ApplicationConfiguration CreateApplicationConfiguration()
        => CreateApplicationConfiguration(OperatingSystem.IsWindows());

    /// <summary>Internal overload exposed for tests — <paramref name="isWindows"/> is passed on to <see cref="OpcUaCertificateStores.Defaults"/> for the default store paths.</summary>
    internal ApplicationConfiguration CreateApplicationConfiguration(bool isWindows)
    {
        // Default store locations are derived from the certificates root and the platform. Each
        // store can be overridden through its own option.
        OpcUaCertificateStores s = OpcUaCertificateStores.Defaults(_certificatesPath, isWindows);
        return new ApplicationConfiguration
        {
            ApplicationName = "Selravo Connector OPCUA",
            ApplicationUri = "urn:selravo.com:connector.opcua",
            ApplicationType = ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = StoreTypeDirectory,
                    StorePath = At(_opts.ApplicationStorePath, s.Own),
                    SubjectName = At(_opts.ApplicationSubjectName, "CN=Selravo Connector OPCUA, DC=selravo, DC=com")
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = StoreTypeDirectory,
                    StorePath = At(_opts.TrustedIssuerStorePath, s.Issuer)
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = StoreTypeDirectory,
                    StorePath = At(_opts.TrustedPeerStorePath, s.Trusted)
                },
                RejectedCertificateStore = new CertificateTrustList
                {
                    StoreType = StoreTypeDirectory,
                    StorePath = At(_opts.RejectedStorePath, s.Rejected)
                },
                AddAppCertToTrustedStore = true,
                RejectSHA1SignedCertificates = true,
                MinimumCertificateKeySize = 2048
            },
            TransportConfigurations = [],
            TransportQuotas = new TransportQuotas { OperationTimeout = 15_000 },
            ClientConfiguration = new ClientConfiguration
            {
                DefaultSessionTimeout = (int)(_opts.SessionTimeout ?? 60_000)
            },
            TraceConfiguration = new TraceConfiguration(),
            CertificateValidator = new CertificateValidator
            {
                AutoAcceptUntrustedCertificates = _opts.AutoAcceptUntrusted ?? false
            }
        };
    }

    /// <summary>
    /// Recognised names map to their policy URI. Null, empty, the None URI and any unrecognised
    /// text all resolve to None, and that also forces the mode to None.
    /// </summary>
    private string ResolveSecurityPolicy() => _opts.SecurityPolicy switch
    {
        "" or null or SecurityPolicies.None => SecurityPolicies.None,
        nameof(SecurityPolicies.Basic256) => SecurityPolicies.Basic256,
        nameof(SecurityPolicies.Basic128Rsa15) => SecurityPolicies.Basic128Rsa15,
        nameof(SecurityPolicies.Basic256Sha256) => SecurityPolicies.Basic256Sha256,
        "Aes128Sha256RsaOaep" => SecurityPolicies.Aes128_Sha256_RsaOaep,
        "Aes256Sha256RsaPss" => SecurityPolicies.Aes256_Sha256_RsaPss,
        _ => SecurityPolicies.None
    };

    private MessageSecurityMode ResolveSecurityMode(string securityPolicy)
    {
        // A configured SecurityMode is ignored whenever the policy is None. An unrecognised mode
        // string also yields None.
        if (string.IsNullOrWhiteSpace(_opts.SecurityMode) || securityPolicy == SecurityPolicies.None)
            return MessageSecurityMode.None;

        return _opts.SecurityMode switch
        {
            "Sign" => MessageSecurityMode.Sign,
            "SignAndEncrypt" => MessageSecurityMode.SignAndEncrypt,
            _ => MessageSecurityMode.None
        };
    }

    /// <summary>
    /// Recursive forward <b>browse</b> from <c>Objects</c> down to <paramref name="maxDepth"/>, following
    /// Object and Variable nodes and collecting each distinct Variable node with its dot-joined display path.
    /// </summary>
    public Task<IReadOnlyList<OpcUaVariable>> BrowseVariablesAsync(int maxDepth, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<OpcUaVariable>>(() =>
        {
            ISession session = _session ?? throw new InvalidOperationException("OPC UA session not connected.");
            List<OpcUaVariable> results = new();
            HashSet<string> seen = new(StringComparer.Ordinal);
            Browser browser = new(session)
            {
                BrowseDirection = BrowseDirection.Forward,
                NodeClassMask = (int)(NodeClass.Object | NodeClass.Variable)
            };
            Walk(ObjectIds.ObjectsFolder, new List<string>(), 0);
            return results;

            void Walk(NodeId node, List<string> segments, int depth)
            {
                // Objects is browsed at depth 0. With maxDepth 0 only its direct children are
                // collected, because their own Walk calls return at depth 1. Cancellation returns
                // the partial list instead of throwing.
                if (depth > maxDepth || cancellationToken.IsCancellationRequested) return;
                ReferenceDescriptionCollection refs;
                try
                {
                    refs = browser.Browse(node);
                }
                catch (Exception ex)
                {
                    // A failed browse drops only this node's subtree. The walk continues with its
                    // siblings.
                    _log.LogDebug(ex, "OPC UA browse failed at depth {Depth}.", depth);
                    return;
                }
                foreach (ReferenceDescription rd in refs)
                {
                    // A node with neither name contributes an empty segment, for example
                    // "Plant..Temp".
                    string name = (rd.DisplayName?.Text ?? rd.BrowseName?.Name) ?? string.Empty;
                    // References whose namespace is not in the session's table convert to null and
                    // are skipped.
                    NodeId? child = ExpandedNodeId.ToNodeId(rd.NodeId, session.NamespaceUris);
                    if (child is null) continue;
                    List<string> childPath = new(segments) { name };
                    if (rd.NodeClass == NodeClass.Variable)
                    {
                        string id = child.ToString();
                        // The same variable can be reachable by several paths. The first path
                        // found is kept, keyed by the node id text.
                        if (seen.Add(id)) results.Add(new OpcUaVariable(id, string.Join(".", childPath)));
                    }
                    // Variables are walked too, because a variable can itself have variable
                    // children such as properties.
                    Walk(child, childPath, depth + 1);
                }
            }
        }, cancellationToken);
    }

    /// <summary>Raw <i>HistoryRead</i> of one node over <c>[startUtc, endUtc]</c>.</summary>
    /// <remarks>
    /// <c>ReadRawModifiedDetails</c> (raw, unmodified), 0 values per node (all), source timestamps;
    /// reads until the continuation point is exhausted or cancellation is requested, with a final release
    /// call when a continuation point remains. Samples are returned in the order the server serves them.
    /// Blocking HistoryRead, hence <c>Task.Run</c>.
    /// </remarks>
    public Task<IReadOnlyList<OpcUaSample>> ReadHistoryAsync(string nodeId, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<OpcUaSample>>(() =>
        {
            ISession session = _session ?? throw new InvalidOperationException("OPC UA session not connected.");
            List<OpcUaSample> results = new();
            var details = new ReadRawModifiedDetails
            {
                IsReadModified = false,
                StartTime = startUtc,
                EndTime = endUtc,
                NumValuesPerNode = 0,       // 0 = all
                ReturnBounds = false
            };
            var nodesToRead = new HistoryReadValueIdCollection
            {
                new HistoryReadValueId { NodeId = NodeId.Parse(nodeId) }
            };
            byte[]? continuationPoint = null;
            do
            {
                // Each round sends the same raw-read details. After the first round, the request
                // also carries the continuation point the server returned.
                session.HistoryRead(
                    requestHeader: null,
                    historyReadDetails: new ExtensionObject(details),
                    timestampsToReturn: TimestampsToReturn.Source,
                    releaseContinuationPoints: false,
                    nodesToRead: nodesToRead,
                    results: out HistoryReadResultCollection historyResults,
                    diagnosticInfos: out DiagnosticInfoCollection _);

                // A bad status or an empty result ends paging. The samples already collected are
                // still returned.
                if (historyResults.Count == 0 || StatusCode.IsBad(historyResults[0].StatusCode)) break;

                if (ExtensionObject.ToEncodeable(historyResults[0].HistoryData) is HistoryData data && data.DataValues is not null)
                {
                    foreach (DataValue dv in data.DataValues)
                        results.Add(ToSample(nodeId, dv));
                }

                continuationPoint = historyResults[0].ContinuationPoint;
                nodesToRead[0].ContinuationPoint = continuationPoint;
            }
            while (continuationPoint is not null && continuationPoint.Length > 0 && !cancellationToken.IsCancellationRequested);

            // This is reached when cancellation stopped the loop while the server still held a
            // continuation point.
            if (continuationPoint is not null && continuationPoint.Length > 0)
            {
                // Dangling continuation point — release it so the server doesn't hold the buffer.
                // Release failure is ignored.
                try
                {
                    session.HistoryRead(
                        requestHeader: null,
                        historyReadDetails: new ExtensionObject(details),
                        timestampsToReturn: TimestampsToReturn.Source,
                        releaseContinuationPoints: true,
                        nodesToRead: nodesToRead,
                        results: out _,
                        diagnosticInfos: out _);
                }
                catch { /* best-effort */ }
            }

            return results;
        }, cancellationToken);
    }

    /// <summary>One-shot <i>Read</i> of a node's current <i>Value</i>.</summary>
    /// <remarks>
    /// Uses <c>AttributeId = Value</c> (13) and <c>TimestampsToReturn = Both</c> so the returned
    /// <see cref="OpcUaSample"/> carries the source timestamp when one exists, else the server
    /// timestamp. Runs on a Task.Run because <c>Session.Read</c> is blocking.
    /// </remarks>
    public Task<OpcUaSample?> ReadCurrentAsync(string nodeId, CancellationToken cancellationToken)
    {
        return Task.Run<OpcUaSample?>(() =>
        {
            ISession? session = _session;
            if (session is null)
                throw new InvalidOperationException("OPC UA session not connected.");

            ReadValueIdCollection nodesToRead = new()
            {
                new ReadValueId
                {
                    // NodeId.Parse uses standard node id text such as "ns=2;s=Tag". Malformed text
                    // throws out of the task.
                    NodeId = NodeId.Parse(nodeId),
                    AttributeId = Attributes.Value
                }
            };

            session.Read(
                requestHeader: null,
                maxAge: 0,
                timestampsToReturn: TimestampsToReturn.Both,
                nodesToRead: nodesToRead,
                results: out DataValueCollection results,
                diagnosticInfos: out _);

            // The status is not checked here. A bad read still produces a sample whose status code
            // shows the failure.
            if (results.Count == 0) return null;
            return ToSample(nodeId, results[0]);
        }, cancellationToken);
    }

    /// <summary>
    /// Additive subscription management. Creates the subscription lazily on first call;
    /// subsequent calls add individual monitored items without recreating the session or
    /// losing other items.
    /// </summary>
    /// <param name="nodeIds">Node IDs to add (idempotent — already-monitored ones are skipped).</param>
    public async Task AddMonitoredItemsAsync(IReadOnlyList<string> nodeIds, CancellationToken cancellationToken)
    {
        ISession session = _session ?? throw new InvalidOperationException("OPC UA session not connected.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The subscription is created lazily. After ConnectCoreAsync replaces a session it is
            // null again, so it is rebuilt on the new session.
            if (_subscription is null)
            {
                var subscription = new Subscription(session.DefaultSubscription)
                {
                    DisplayName = "Selravo connector",
                    PublishingEnabled = true,
                    PublishingInterval = _opts.PublishingInterval,
                    KeepAliveCount = 10,
                    LifetimeCount = 30,
                    SequentialPublishing = true
                };
                session.AddSubscription(subscription);
                try
                {
                    await subscription.CreateAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    try { session.RemoveSubscription(subscription); }
                    catch (Exception ex) { _log.LogDebug(ex, "OPC UA: removing the uncreated subscription threw."); }
                    throw;
                }
                _subscription = subscription;
            }

            List<MonitoredItem> added = new();
            foreach (var id in nodeIds)
            {
                // _monitored is updated inside this loop, so an id repeated within one call is
                // also added only once.
                if (_monitored.ContainsKey(id)) continue;

                var item = new MonitoredItem
                {
                    StartNodeId = NodeId.Parse(id),
                    AttributeId = Attributes.Value,
                    DisplayName = id,
                    MonitoringMode = MonitoringMode.Reporting,
                    QueueSize = 1,
                    // -1: sample at the subscription's publishing interval.
                    SamplingInterval = -1,
                    DiscardOldest = true
                };
                item.Notification += OnNotification;
                // AddItem only queues the item locally. The server sees it after
                // ApplyChangesAsync.
                _subscription.AddItem(item);
                _monitored[id] = item;
                added.Add(item);
            }

            // Skip the server round trip when every id was already monitored.
            if (added.Count > 0)
                await _subscription.ApplyChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unsubscribes the listed monitored items. Subscription itself stays
    /// alive (so a future AddMonitored doesn't pay the CreateAsync cost again).
    /// </summary>
    public async Task RemoveMonitoredItemsAsync(IReadOnlyList<string> nodeIds, CancellationToken cancellationToken)
    {
        // Without a subscription there is nothing to remove, and this returns without taking the
        // lock.
        if (_subscription is null) return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<MonitoredItem> removed = new();
            foreach (var id in nodeIds)
            {
                if (_monitored.Remove(id, out var item))
                {
                    // Unhook the handler first so a notification still in flight for a removed
                    // item is not raised to subscribers.
                    item.Notification -= OnNotification;
                    removed.Add(item);
                }
            }

            if (removed.Count > 0)
            {
                _subscription.RemoveItems(removed);
                await _subscription.ApplyChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnNotification(MonitoredItem item, MonitoredItemNotificationEventArgs e)
    {
        if (e.NotificationValue is not MonitoredItemNotification value) return;
        // DisplayName was set to the node id text when the item was created, so samples carry the
        // id exactly as the caller passed it.
        ValueChanged?.Invoke(ToSample(item.DisplayName, value.Value));
    }

    /// <summary>Server keep-alive callback — starts a reconnect on a bad keep-alive status.</summary>
    private void OnKeepAlive(ISession session, KeepAliveEventArgs e)
    {
        // Keep-alives can still arrive from a session that was replaced, either by
        // ConnectCoreAsync or by a finished reconnect. Only the current session is allowed to
        // start a reconnect.
        if (_session is null || !_session.Equals(session)) return;
        if (!ServiceResult.IsBad(e.Status)) return;

        try
        {
            _reconnecting = true;
            // The first reconnect attempt waits 1000 ms. Setting CancelKeepAlive stops further
            // keep-alive processing on the failed session while the handler works.
            _reconnectHandler?.BeginReconnect(_session, 1000, OnReconnectComplete);
            e.CancelKeepAlive = true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OPC UA keep-alive reconnect kick-off failed.");
        }
    }

    private void OnReconnectComplete(object? sender, EventArgs e)
    {
        // ConnectCoreAsync disposes and replaces the handler, so a completion from an earlier
        // handler instance is ignored here.
        if (sender != _reconnectHandler) return;

        _reconnecting = false;

        // Switch to the session the reconnect handler produced, disposing the old one.
        ISession? newSession = _reconnectHandler?.Session;
        // The handler may recover by reactivating the same session object. A swap and dispose
        // happen only when it hands back a different one.
        if (newSession is not null && !ReferenceEquals(_session, newSession))
        {
            var oldSession = _session;
            // Assign the new session before disposing the old one, so IsConnected and the other
            // callers never see the disposed session as current.
            _session = newSession;
            // Rebind the subscription and tracked items to the copies now owned by the new session.
            _gate.Wait();
            try
            {
                _subscription = null;
                _monitored.Clear();
                foreach (Subscription sub in newSession.Subscriptions)
                {
                    if (sub.DisplayName != "Selravo connector") continue;
                    _subscription = sub;
                    foreach (MonitoredItem mi in sub.MonitoredItems)
                    {
                        mi.Notification -= OnNotification;
                        mi.Notification += OnNotification;
                        _monitored[mi.DisplayName] = mi;
                    }
                }
            }
            finally { _gate.Release(); }
            oldSession?.Dispose();
            _log.LogInformation("OPC UA reconnected (new session {SessionId}).", newSession.SessionId);
        }
    }

    private static OpcUaSample ToSample(string nodeId, DataValue dv)
    {
        // DateTime.MinValue marks a missing timestamp. The source timestamp is preferred, then the
        // server timestamp, then local receipt time. For example, a value with no source time but
        // a server time of 10:00:00Z gets 10:00:00Z.
        var ts = dv.SourceTimestamp != DateTime.MinValue
            ? dv.SourceTimestamp
            : dv.ServerTimestamp != DateTime.MinValue
                ? dv.ServerTimestamp
                : DateTime.UtcNow;

        // ToUniversalTime treats an Unspecified kind as local time. A Utc value passes through
        // unchanged.
        return new OpcUaSample(nodeId, dv.Value, dv.StatusCode.Code, ts.ToUniversalTime());
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_session is not null)
            {
                _session.KeepAlive -= OnKeepAlive;
            }
            // The reconnect handler is disposed before the session is closed, so closing cannot
            // kick off a new reconnect.
            _reconnectHandler?.Dispose();
            _reconnectHandler = null;
            _subscription?.Dispose();
            if (_session is not null)
                await _session.CloseAsync(CancellationToken.None).ConfigureAwait(false);
            _session?.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OPC UA client dispose failed.");
        }
        finally
        {
            // This runs even if closing threw, so the semaphore is always released.
            _gate.Dispose();
        }
    }

    /// <remarks><c>internal</c>+static so the tests can pin the per-store fallback paths.</remarks>
    internal static string At(string? v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v;
}
