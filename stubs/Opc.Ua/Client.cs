// Stand-in OPC UA stack, namespace Opc.Ua.Client (and the notification types of Opc.Ua): session
// creation through the session factory, endpoint selection, the session with its keep-alive, the
// reconnect handler, the Browser, and Subscription / MonitoredItem publishing notifications. All of
// it runs against the in-process stand-in server that the endpoint URL names (StandInServer.cs).
namespace Opc.Ua
{
    public sealed class NotificationMessage
    {
        public uint SequenceNumber { get; init; }
    }

    /// <summary>A data change of one monitored item.</summary>
    public sealed class MonitoredItemNotification
    {
        public DataValue Value { get; init; } = new();

        public NotificationMessage Message { get; init; } = new();
    }
}

namespace Opc.Ua.Client
{
    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public sealed class KeepAliveEventArgs : EventArgs
    {
        internal KeepAliveEventArgs(ServiceResult? status) => Status = status;

        /// <summary>Good while the server answers; bad (BadNotConnected) once it does not.</summary>
        public ServiceResult? Status { get; }

        /// <summary>Set by a handler to stop further keep-alives (a reconnect takes over).</summary>
        public bool CancelKeepAlive { get; set; }
    }

    public interface ISession : IDisposable
    {
        NodeId SessionId { get; }

        bool Connected { get; }

        NamespaceTable NamespaceUris { get; }

        ITypeTable TypeTree { get; }

        /// <summary>The template new subscriptions copy their settings from.</summary>
        Subscription DefaultSubscription { get; }

        int KeepAliveInterval { get; set; }

        bool DeleteSubscriptionsOnClose { get; set; }

        bool TransferSubscriptionsOnReconnect { get; set; }

        event KeepAliveEventHandler KeepAlive;

        /// <summary>The subscriptions added to this session (after a reconnect, the ones carried over to it).</summary>
        IEnumerable<Subscription> Subscriptions { get; }

        bool AddSubscription(Subscription subscription);

        /// <summary>Takes a subscription off this session, stopping its publishing; false when the session does not hold it.</summary>
        bool RemoveSubscription(Subscription subscription);

        ResponseHeader Read(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos);

        ResponseHeader HistoryRead(RequestHeader? requestHeader, ExtensionObject historyReadDetails, TimestampsToReturn timestampsToReturn,
            bool releaseContinuationPoints, HistoryReadValueIdCollection nodesToRead,
            out HistoryReadResultCollection results, out DiagnosticInfoCollection diagnosticInfos);

        Task<StatusCode> CloseAsync(CancellationToken ct = default);

        Task<StatusCode> CloseAsync(int timeout, bool closeOutstanding, CancellationToken ct = default);
    }

    /// <summary>A session with a stand-in server. Its keep-alive timer notices the server going away.</summary>
    public sealed class Session : ISession
    {
        private static int s_nextId;

        private readonly List<Subscription> _subscriptions = new();
        private Timer? _keepAliveTimer;
        private int _keepAliveInterval = 5000;
        private bool _closed;

        internal Session(StandInServer server)
        {
            Server = server;
            SessionId = new NodeId((uint)Interlocked.Increment(ref s_nextId), 1);
            Connected = true;
            StartKeepAlive();
        }

        internal StandInServer Server { get; }

        public NodeId SessionId { get; }

        public bool Connected { get; private set; }

        public NamespaceTable NamespaceUris => Server.NamespaceUris;

        public ITypeTable TypeTree => Server;

        public Subscription DefaultSubscription { get; } = new()
        {
            DisplayName = "Subscription",
            PublishingEnabled = true,
            PublishingInterval = 1000,
            KeepAliveCount = 10,
            LifetimeCount = 1000,
        };

        public int KeepAliveInterval
        {
            get => _keepAliveInterval;
            set
            {
                _keepAliveInterval = value;
                if (_keepAliveTimer is not null) StartKeepAlive();
            }
        }

        public bool DeleteSubscriptionsOnClose { get; set; } = true;

        public bool TransferSubscriptionsOnReconnect { get; set; }

        public event KeepAliveEventHandler? KeepAlive;

        private void StartKeepAlive()
        {
            _keepAliveTimer?.Dispose();
            int period = Math.Max(50, _keepAliveInterval);
            _keepAliveTimer = new Timer(_ => OnKeepAliveTimer(), null, period, period);
        }

        private void OnKeepAliveTimer()
        {
            if (_closed) return;
            Connected = Server.IsUp;
            var e = new KeepAliveEventArgs(Connected ? new ServiceResult(StatusCodes.Good) : new ServiceResult(StatusCodes.BadNotConnected, "The server does not answer."));
            KeepAlive?.Invoke(this, e);
            if (e.CancelKeepAlive)
            {
                _keepAliveTimer?.Dispose();
                _keepAliveTimer = null;
            }
        }

        /// <summary>Reactivates the session once the server answers again; its subscriptions go on publishing.</summary>
        internal bool Reactivate()
        {
            if (_closed || !Server.IsUp) return false;
            Connected = true;
            StartKeepAlive();
            return true;
        }

        internal void EnsureConnected()
        {
            if (_closed || !Connected) throw new ServiceResultException(StatusCodes.BadNotConnected, "The session is not connected.");
            Server.EnsureUp();
        }

        public bool AddSubscription(Subscription subscription)
        {
            lock (_subscriptions)
            {
                if (_subscriptions.Contains(subscription)) return false;
                _subscriptions.Add(subscription);
            }
            subscription.Session = this;
            return true;
        }

        public IEnumerable<Subscription> Subscriptions
        {
            get { lock (_subscriptions) return _subscriptions.ToArray(); }
        }

        public bool RemoveSubscription(Subscription subscription)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.Remove(subscription)) return false;
            }
            subscription.Dispose();
            subscription.Session = null;
            return true;
        }

        /// <summary>
        /// The requestHeader and maxAge arguments are ignored in this stub, and each result comes
        /// straight from the in-process server, while the real Session sends a Read request to the
        /// server.
        /// </summary>
        public ResponseHeader Read(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            EnsureConnected();
            results = new DataValueCollection();
            results.AddRange(nodesToRead.Select(r => Server.Read(r.NodeId, r.AttributeId, timestampsToReturn)));
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        /// <summary>Raw history (ReadRawModifiedDetails) of the values the server has served; all of them in one answer.</summary>
        public ResponseHeader HistoryRead(RequestHeader? requestHeader, ExtensionObject historyReadDetails, TimestampsToReturn timestampsToReturn,
            bool releaseContinuationPoints, HistoryReadValueIdCollection nodesToRead,
            out HistoryReadResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            EnsureConnected();
            results = new HistoryReadResultCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            if (releaseContinuationPoints)
                return new ResponseHeader();
            // Only raw history is served in this stub, all in one answer with no continuation
            // points, and other details such as ReadProcessedDetails throw. The real Session
            // forwards whatever details it is given to the server.
            if (historyReadDetails.Body is not ReadRawModifiedDetails details || details.IsReadModified)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "Only raw history reads are served.");
            results.AddRange(nodesToRead.Select(id => Server.ReadRaw(id, details)));
            return new ResponseHeader();
        }

        public Task<StatusCode> CloseAsync(CancellationToken ct = default) => CloseAsync(0, false, ct);

        /// <summary>
        /// The timeout, closeOutstanding and token arguments are ignored in this stub, which sends
        /// nothing and always returns Good. The real Session sends a CloseSession request to the
        /// server.
        /// </summary>
        public Task<StatusCode> CloseAsync(int timeout, bool closeOutstanding, CancellationToken ct = default)
        {
            Dispose();
            return Task.FromResult<StatusCode>(StatusCodes.Good);
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            Connected = false;
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
            Subscription[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToArray();
                _subscriptions.Clear();
            }
            foreach (var s in subscriptions) s.Dispose();
        }
    }

    public class DefaultSessionFactory
    {
        /// <summary>
        /// Opens a session on the stand-in server the endpoint URL names. It offers the None
        /// security policy only; when its node file lists users, the identity must be one of them.
        /// </summary>
        public Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            bool checkDomain, string sessionName, uint sessionTimeout, UserIdentity? identity, IList<string>? preferredLocales,
            CancellationToken ct = default)
        {
            // The configuration, updateBeforeConnect, checkDomain, sessionName, sessionTimeout and
            // preferredLocales arguments are ignored in this stub, unlike the real factory, which
            // uses them to set up and activate the session.
            ct.ThrowIfCancellationRequested();
            StandInServer server = StandInServer.Connect(endpoint.Description.EndpointUrl);
            server.EnsureUp();
            if (endpoint.Description.SecurityPolicyUri != SecurityPolicies.None)
                throw new ServiceResultException(StatusCodes.BadSecurityPolicyRejected, "The server offers the None security policy only.");
            if (server.Users is { } users)
            {
                if (identity?.Username is null)
                    throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "The server does not accept anonymous users.");
                if (!users.TryGetValue(identity.Username, out var password) || password != (identity.Password ?? ""))
                    throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "The user name or password is not accepted.");
            }
            return Task.FromResult<ISession>(new Session(server));
        }
    }

    public sealed class TraceableSessionFactory : DefaultSessionFactory
    {
        public static TraceableSessionFactory Instance { get; } = new();
    }

    public static class CoreClientUtils
    {
        /// <summary>Asks the server at the URL for its endpoints and picks one; the stand-in server offers one, without security.</summary>
        public static EndpointDescription SelectEndpoint(ApplicationConfiguration applicationConfiguration, string discoveryUrl, bool useSecurity)
        {
            // The applicationConfiguration and useSecurity arguments are ignored in this stub,
            // which always returns a None-security endpoint for the given URL. The real method
            // asks the server for its endpoints and, when useSecurity is set, picks a secure one.
            StandInServer.Connect(discoveryUrl).EnsureUp();
            return new EndpointDescription { EndpointUrl = discoveryUrl, SecurityPolicyUri = SecurityPolicies.None, SecurityMode = MessageSecurityMode.None };
        }
    }

    /// <summary>Brings a session back after its keep-alive failed, retrying with a doubling period up to the maximum.</summary>
    public sealed class SessionReconnectHandler : IDisposable
    {
        public enum ReconnectState { Ready = 0, Triggered = 1, Reconnecting = 2 }

        private readonly int _maxReconnectPeriod;
        private readonly CancellationTokenSource _cts = new();
        private int _state;

        /// <summary>
        /// The reconnectAbort argument is ignored in this stub. Reconnecting here only reactivates
        /// the same Session object when its server is up again, and it never creates a new session.
        /// </summary>
        public SessionReconnectHandler(bool reconnectAbort = false, int maxReconnectPeriod = -1) => _maxReconnectPeriod = maxReconnectPeriod;

        public ISession? Session { get; private set; }

        public ReconnectState BeginReconnect(ISession session, int reconnectPeriod, EventHandler callback)
        {
            if (Interlocked.CompareExchange(ref _state, (int)ReconnectState.Triggered, (int)ReconnectState.Ready) != (int)ReconnectState.Ready)
                return ReconnectState.Reconnecting;
            _ = Task.Run(async () =>
            {
                int period = Math.Max(1, reconnectPeriod);
                while (!_cts.IsCancellationRequested)
                {
                    try { await Task.Delay(period, _cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    Volatile.Write(ref _state, (int)ReconnectState.Reconnecting);
                    if (session is Session s && s.Reactivate())
                    {
                        Session = session;
                        Volatile.Write(ref _state, (int)ReconnectState.Ready);
                        callback(this, EventArgs.Empty);
                        return;
                    }
                    period = _maxReconnectPeriod > 0 ? Math.Min(period * 2, _maxReconnectPeriod) : period * 2;
                }
            });
            return ReconnectState.Triggered;
        }

        public void Dispose() => _cts.Cancel();
    }

    public sealed class Browser
    {
        private readonly ISession _session;

        public Browser(ISession session) => _session = session;

        public BrowseDirection BrowseDirection { get; set; } = BrowseDirection.Forward;

        public uint NodeClassMask { get; set; }

        /// <summary>Page size; the stand-in server answers in process, so every page is joined here.</summary>
        public uint MaxReferencesReturned { get; set; }

        /// <summary>The forward references of the node whose target's class is in the mask.</summary>
        public ReferenceDescriptionCollection Browse(NodeId nodeId)
        {
            var session = _session as Session ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No session.");
            session.EnsureConnected();
            // BrowseDirection and MaxReferencesReturned are ignored in this stub, which returns
            // forward references only and returns them all in one collection. The real Browser
            // honours the direction and pages through continuation points.
            return session.Server.Browse(nodeId, NodeClassMask);
        }
    }

    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

    public sealed class MonitoredItemNotificationEventArgs : EventArgs
    {
        internal MonitoredItemNotificationEventArgs(object notificationValue) => NotificationValue = notificationValue;

        /// <summary>A <see cref="MonitoredItemNotification"/>.</summary>
        public object NotificationValue { get; }
    }

    public sealed class MonitoredItem
    {
        private static int s_nextHandle = 1_000_000;

        public MonitoredItem() : this((uint)Interlocked.Increment(ref s_nextHandle)) { }

        public MonitoredItem(uint clientHandle) => ClientHandle = clientHandle;

        public uint ClientHandle { get; }

        public NodeId StartNodeId { get; set; } = null!;

        public uint AttributeId { get; set; } = Attributes.Value;

        public string DisplayName { get; set; } = "";

        public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;

        /// <summary>
        /// QueueSize, SamplingInterval and DiscardOldest are never read in this stub, where each
        /// publish delivers only the latest sample. In the real library these settings go to the
        /// server and shape how values are sampled and queued.
        /// </summary>
        public uint QueueSize { get; set; } = 1;

        public int SamplingInterval { get; set; } = -1;

        public bool DiscardOldest { get; set; } = true;

        /// <summary>True once the server accepted the item (ApplyChanges).</summary>
        internal bool Created { get; set; }

        internal DateTime LastSent { get; set; } = DateTime.MinValue;

        internal bool Resend { get; set; }

        public event MonitoredItemNotificationEventHandler? Notification;

        internal void Raise(MonitoredItemNotification notification) =>
            Notification?.Invoke(this, new MonitoredItemNotificationEventArgs(notification));
    }

    /// <summary>
    /// Publishes, every publishing interval, each Reporting item whose value changed since it was
    /// last sent (and, once created or after ResendData, its current value).
    /// </summary>
    public sealed class Subscription : IDisposable
    {
        private readonly List<MonitoredItem> _items = new();
        private readonly object _publishLock = new();
        private Timer? _timer;
        private uint _sequenceNumber;

        public Subscription() { }

        public Subscription(Subscription? template)
        {
            if (template is null) return;
            DisplayName = template.DisplayName;
            PublishingEnabled = template.PublishingEnabled;
            PublishingInterval = template.PublishingInterval;
            KeepAliveCount = template.KeepAliveCount;
            LifetimeCount = template.LifetimeCount;
            SequentialPublishing = template.SequentialPublishing;
        }

        public string DisplayName { get; set; } = "Subscription";

        public bool PublishingEnabled { get; set; }

        public int PublishingInterval { get; set; }

        public uint KeepAliveCount { get; set; }

        public uint LifetimeCount { get; set; }

        public bool SequentialPublishing { get; set; }

        internal Session? Session { get; set; }

        public IReadOnlyList<MonitoredItem> MonitoredItems
        {
            get { lock (_items) return _items.ToArray(); }
        }

        public Task CreateAsync(CancellationToken ct = default)
        {
            var session = Session ?? throw new ServiceResultException(StatusCodes.BadConfigurationError, "The subscription is not added to a session.");
            session.EnsureConnected();
            int period = Math.Max(50, PublishingInterval);
            _timer?.Dispose();
            _timer = new Timer(_ => Publish(), null, period, period);
            return Task.CompletedTask;
        }

        public void AddItem(MonitoredItem item)
        {
            lock (_items) _items.Add(item);
        }

        public void AddItems(IEnumerable<MonitoredItem> items)
        {
            lock (_items) _items.AddRange(items);
        }

        public void RemoveItems(IEnumerable<MonitoredItem> items)
        {
            lock (_items)
                foreach (var item in items) _items.Remove(item);
        }

        /// <summary>Creates the added items on the server: an item whose node is not a variable stays uncreated and publishes nothing.</summary>
        public Task ApplyChangesAsync(CancellationToken ct = default)
        {
            var session = Session ?? throw new ServiceResultException(StatusCodes.BadConfigurationError, "The subscription is not added to a session.");
            session.EnsureConnected();
            foreach (var item in MonitoredItems.Where(i => !i.Created))
            {
                item.Created = session.Server.Sample(item.StartNodeId) is not null;
                item.Resend = item.Created;
            }
            return Task.CompletedTask;
        }

        /// <summary>Asks for the current value of every item on the next publish.</summary>
        public bool ResendData()
        {
            if (Session is not { Connected: true }) return false;
            foreach (var item in MonitoredItems) item.Resend = true;
            return true;
        }

        private void Publish()
        {
            var session = Session;
            if (!PublishingEnabled || session is not { Connected: true } || !session.Server.IsUp) return;
            if (!Monitor.TryEnter(_publishLock)) return;
            try
            {
                uint sequence = ++_sequenceNumber;
                foreach (var item in MonitoredItems)
                {
                    if (!item.Created || item.MonitoringMode != MonitoringMode.Reporting) continue;
                    DataValue? value = session.Server.Sample(item.StartNodeId);
                    if (value is null || (!item.Resend && value.SourceTimestamp == item.LastSent)) continue;
                    item.Resend = false;
                    item.LastSent = value.SourceTimestamp;
                    item.Raise(new MonitoredItemNotification
                    {
                        Value = value,
                        Message = new NotificationMessage { SequenceNumber = sequence },
                    });
                }
            }
            finally
            {
                Monitor.Exit(_publishLock);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
