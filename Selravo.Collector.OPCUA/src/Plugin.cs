/*
 * Collects values from an OPC UA server and turns them into tags and buffered time-value-quality
 * samples. StartAsync checks the settings and starts ConnectAsync in the background. Once a
 * session exists, ConnectAsync starts the SubscribeAsync loop a single time. Each loop cycle
 * clears the matches, browses every configured topic in parallel (BrowseManager, FindBaseNode or
 * Browse, ProcessVariableNode, AddMatchedNode), and then creates monitored items for nodes not yet
 * subscribed. Structured data types are flattened by reflection into one tag per simple field, and
 * their notifications are walked along the same field paths. A bad keep-alive hands recovery to a
 * SessionReconnectHandler, whose completion swaps the session, clears the type caches and wakes
 * the browse loop early, while a tracker reports the connection state throughout.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Client.ComplexTypes;
using Opc.Ua.Configuration;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.OPCUA
{
  /// <summary>
  /// One plugin instance holds at most one session at a time, in _session. Most per-subscription
  /// state is keyed by the zero-based position of the subscription in Settings.Subscriptions. That
  /// same index is passed through browsing, matching and subscribing.
  /// </summary>
  public sealed class Plugin : CollectorPlugin, IConnectablePlugin
  {
    /// <summary>
    /// Handed to OpcUaCertificateStores.Defaults to derive the certificate store paths that
    /// settings leave null.
    /// </summary>
    private string _certificatesPath;
    /// <summary>Phrase that opens every log line for this plugin.</summary>
    internal const string Component = "OPCUA plugin";

    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Settings _settings;
    /// <summary>
    /// Starts as an identity with no user name. CreateSessionAsync replaces it with a user name and
    /// password identity whenever Username is non-null, so an empty user name still produces a user
    /// name identity.
    /// </summary>
    private UserIdentity _userIdentity;
    /// <summary>
    /// Built and loaded for each new session in InitializeSessionAsync, and rebuilt for the
    /// replacement session in ReconnectComplete. AnalyzeAndCreateFlattenedTagsAsync uses it to
    /// resolve structured data types into .NET types.
    /// </summary>
    private ComplexTypeSystem _complexTypeSystem;
    /// <summary>
    /// The current session. It is replaced by CreateSessionAsync and by ReconnectComplete, and
    /// KeepAlive ignores events raised by any other session object.
    /// </summary>
    private ISession _session;
    /// <summary>
    /// Keyed by subscription index. The parallel browse tasks fill it under _matchedNodesLock, and
    /// it is cleared at the start of every cycle, so it holds only what the current cycle found.
    /// </summary>
    private readonly Dictionary<int, List<NodeInfo>> _matchedNodes;
    /// <summary>
    /// Nodes that already have a monitored item, keyed by subscription index. Unlike _matchedNodes
    /// it survives across cycles, so each cycle subscribes only the new matches. CreateSessionAsync
    /// clears it when the session is replaced, so the next cycle subscribes everything again.
    /// </summary>
    private readonly Dictionary<int, List<NodeInfo>> _subscribedNodes;
    /// <summary>
    /// One server-side subscription per subscription index. It is created lazily on the first batch
    /// of matches for that index.
    /// </summary>
    private readonly Dictionary<int, Subscription> _subscriptions;
    /// <summary>
    /// Guards _matchedNodes, because several browse tasks add matches at the same time.
    /// </summary>
    private readonly object _matchedNodesLock;
    /// <summary>
    /// Initial count 0 and maximum 1. It holds a single pending request to start the next browse
    /// cycle early.
    /// </summary>
    private readonly SemaphoreSlim _browseSignal;
    /// <summary>
    /// Number of notifications since the last rate log. ProcessNotification logs and resets it once
    /// more than 10 seconds have passed since _bufferDatetime.
    /// </summary>
    private long _bufferCount;
    private DateTime _bufferDatetime;
    /// <summary>
    /// Serializes the session swap in ReconnectComplete against DisposeAsync detaching the
    /// keep-alive handler and disposing the reconnect handler.
    /// </summary>
    private readonly SemaphoreSlim _reconnectSemaphor;
    /// <summary>
    /// A new handler is created with each session in InitializeSessionAsync. KeepAlive starts
    /// reconnects on it, and ReconnectComplete ignores callbacks from any handler that is not this
    /// one.
    /// </summary>
    private SessionReconnectHandler _reconnectHandler;
    /// <summary>
    /// Wraps the injected reporter, or the null reporter when none is given. CreateSessionAsync
    /// reads its Last state so that a live Connected state is not replaced by Connecting.
    /// </summary>
    private readonly CollectorConnectionTracker _connectionState;
    /// <summary>Pause between failed attempts to create a session.</summary>
    internal TimeSpan RetryInterval { get; init; }

    // cancellation token from StartAsync, kept so on‑demand probing can reuse it
    private CancellationToken _lifetime;
    /// <summary>
    /// Set first in DisposeAsync. ProbeConnectionAsync checks it and starts no new connection after
    /// disposal.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// A 0 or 1 flag changed with Interlocked, so only one ConnectAsync runs at a time. A caller
    /// that finds it set returns at once.
    /// </summary>
    private int _connecting;
    /// <summary>
    /// Makes sure the SubscribeAsync loop is started only once. Later successful connections
    /// request a browse cycle instead.
    /// </summary>
    private int _subscribeLoopStarted;
    /// <summary>
    /// True from a bad keep-alive until ReconnectComplete or a newly created session clears it.
    /// While it is set, ProbeConnectionAsync neither reports Connected nor starts a connection.
    /// </summary>
    private volatile bool _reconnecting;
    /// <summary>
    /// Client handles start at 1, and every monitored item, simple or complex, takes the next
    /// value. The counter is not reset when subscriptions are cleared, so handles stay unique for
    /// the plugin's lifetime.
    /// </summary>
    private uint _nextClientHandle;
    /// <summary>
    /// Maps a client handle to the field mapping of a structured node. A handle found here is what
    /// marks an item as complex in ProcessNotification. All access locks on the dictionary itself,
    /// because notifications read it while subscribing and session replacement write it.
    /// </summary>
    private readonly Dictionary<uint, ComplexItemFieldMapping> _complexItemMappings;
    // cache of nodes per subscription
    private readonly Dictionary<int, List<CachedNodeInfo>> _cachedNodes;

    // fields to avoid expensive remote calls BEGIN
    private readonly ConcurrentDictionary<NodeId, StructureDefinition> _structureCache;
    /// <summary>
    /// Data type node to resolved .NET type. A null result from LoadType is stored as well, so
    /// later nodes of the same type do not retry the load until ReconnectComplete clears the cache.
    /// </summary>
    private readonly ConcurrentDictionary<NodeId, Type> _decodedTypeCache;
    /// <summary>
    /// Cleared together with the other metadata caches in ReconnectComplete.
    /// </summary>
    private readonly ConcurrentDictionary<NodeId, Dictionary<short, string>> _enumCache;
    private readonly ConcurrentDictionary<NodeId, DataTypeNode> _dataTypeNodeCache;
    /// <summary>
    /// One compiled Regex per distinct filter pattern. Each subscription's filter is compiled once
    /// and then shared by the concurrent browse tasks, and Regex matching is safe to call from
    /// several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, Regex> _regexCache;
    // fields to avoid expensive remote calls END

    private readonly ConcurrentDictionary<string, Tag> _publishedTags;

    /// <summary>
    /// Used for all four certificate stores, so every store is a plain directory on disk.
    /// </summary>
    private const string StoreType_Directory = "Directory";
    /// <summary>
    /// StartAsync and ProbeConnectionAsync share these texts, so both report the same refusal for
    /// the same configuration problem.
    /// </summary>
    private const string UrlMissing = "No server URL is configured.";
    private const string SubscriptionsMissing = "No subscriptions are configured.";

    /// <summary>
    /// Raised once at the end of every cycle of SubscribeAsync that completes without an exception.
    /// </summary>
    internal sealed class BrowseCycleCompletedEventArgs : EventArgs
    {
      public BrowseCycleCompletedEventArgs(int matched, int subscribed, TimeSpan elapsed)
      {
        Matched = matched;

        Subscribed = subscribed;

        Elapsed = elapsed;
      }

      /// <summary>Nodes newly or still matched by the browse.</summary>
      public int Matched { get; }

      /// <summary>Monitored items held after the cycle.</summary>
      public int Subscribed { get; }

      /// <summary>Wall-clock time the browse and subscribe walk took.</summary>
      public TimeSpan Elapsed { get; }
    }

    /// <summary>
    /// The connection reporter is optional, and a null value falls back to a reporter that discards
    /// results. Because RetryInterval is an init property, it can be overridden in an object
    /// initializer after this constructor has set the 10 second default.
    /// </summary>
    public Plugin(
      global::Microsoft.Extensions.Logging.ILogger logger,
      Settings settings,
      string dataPath,
      string certificatesPath,
      IPluginHealthReporter health,
      IPluginConnectionReporter connection = null)
      : base(logger, settings, dataPath)
    {
      _certificatesPath = certificatesPath;
      _logger = logger;
      _settings = settings;
      _userIdentity = new UserIdentity();
      _matchedNodes = new Dictionary<int, List<NodeInfo>>();
      _subscribedNodes = new Dictionary<int, List<NodeInfo>>();
      _subscriptions = new Dictionary<int, Subscription>();
      _matchedNodesLock = new object();
      _browseSignal = new SemaphoreSlim(0, 1);
      // The first rate-logging window starts when the plugin is constructed.
      _bufferDatetime = DateTime.Now;
      _reconnectSemaphor = new SemaphoreSlim(1, 1);
      _connectionState = new CollectorConnectionTracker(connection ?? NullPluginConnectionReporter.Instance);
      RetryInterval = TimeSpan.FromSeconds(10);
      _nextClientHandle = 1;
      _complexItemMappings = new Dictionary<uint, ComplexItemFieldMapping>();
      _cachedNodes = new Dictionary<int, List<CachedNodeInfo>>();
      _structureCache = new ConcurrentDictionary<NodeId, StructureDefinition>();
      _decodedTypeCache = new ConcurrentDictionary<NodeId, Type>();
      _enumCache = new ConcurrentDictionary<NodeId, Dictionary<short, string>>();
      _dataTypeNodeCache = new ConcurrentDictionary<NodeId, DataTypeNode>();
      _regexCache = new ConcurrentDictionary<string, Regex>();
      // Tag names that differ only in letter case count as the same published tag.
      _publishedTags = new ConcurrentDictionary<string, Tag>(StringComparer.OrdinalIgnoreCase);
    }

    public override event EventHandler<DataBufferedEventArgs> DataBuffered;
    public override event EventHandler<TagsCreatedEventArgs> TagsBuffered;
    public override event EventHandler<EventArgs> Disconnected;
    /// <summary>
    /// Internal, unlike the other events, and raised only by SubscribeAsync with the counts and the
    /// duration of the cycle.
    /// </summary>
    internal event EventHandler<BrowseCycleCompletedEventArgs> BrowseCycleCompleted;

    /// <summary>
    /// Keeps one entry per node id string within a subscription index. An earlier entry with the
    /// same NodeIdString is removed before the new one is added, so the latest metadata wins. The
    /// search is a linear scan of that index's list.
    /// </summary>
    private void AddNodeToCache(
      int index,
      CachedNodeInfo info)
    {
      if (!_cachedNodes.TryGetValue(index, out List<CachedNodeInfo> value))
      {
        value = new List<CachedNodeInfo>();
        _cachedNodes[index] = value;
      }

      var existing = value.FirstOrDefault(c => c.NodeIdString == info.NodeIdString);

      if (existing != null)
      {
        value.Remove(existing);
      }

      value.Add(info);
    }

    /// <summary>
    /// Property names skipped when a structured type is flattened into tags. Because these names
    /// never reach a field path map, ProcessNotification also finds them irrelevant and never reads
    /// them.
    /// </summary>
    private static readonly HashSet<string> IgnoredOpcProperties = new(StringComparer.OrdinalIgnoreCase)
    {
      "TypeId",
      "BinaryEncodingId",
      "XmlEncodingId",
      "EncodingId",
      "EncodingMask",
      "SchemaLocation",
      "AdditionalHeader",
      "StructureType"
    };

    private static bool ShouldSkipProperty(string propName)
    {
      return IgnoredOpcProperties.Contains(propName);
    }

    /// <summary>
    /// Types treated as leaves when flattening: each such property becomes exactly one tag.
    /// ExtensionObject, DataValue and the other SDK wrapper types are listed here so that
    /// flattening stops at them instead of descending into their own properties.
    /// </summary>
    private static bool IsSimpleOpcType(Type propType)
    {
      return propType.IsPrimitive ||
             propType == typeof(string) ||
             propType == typeof(DateTime) ||
             propType == typeof(Guid) ||
             propType == typeof(byte[]) ||
             propType == typeof(NodeId) ||
             propType == typeof(ExpandedNodeId) ||
             propType == typeof(QualifiedName) ||
             propType == typeof(StatusCode) ||
             propType == typeof(DataValue) ||
             propType == typeof(LocalizedText) ||
             propType == typeof(ExtensionObject) ||
             propType.IsEnum;
    }

    /// <summary>
    /// Walks the public properties of a decoded structure type depth first. Field paths start empty
    /// at the root, while tag names always carry the base tag prefix. Example: base "Line1.Motor"
    /// and a property Status of a type with a double Speed give the path "Status.Speed" and the tag
    /// "Line1.Motor.Status.Speed".
    /// </summary>
    private void ReflectPropertiesRecursive(
      Type currentType,
      string pathPrefix,
      string tagPrefix,
      List<Tag> tags,
      Dictionary<string, string> fieldPathMap,
      Settings.Subscription subSettings)
    {
      PropertyInfo[] props = currentType.GetProperties();
      foreach (PropertyInfo prop in props)
      {
        if (ShouldSkipProperty(prop.Name))
        {
          continue;
        }

        string nextPath = string.IsNullOrEmpty(pathPrefix)
          ? prop.Name
          : $"{pathPrefix}.{prop.Name}";
        string nextTag = $"{tagPrefix}.{prop.Name}";

        Type propType = prop.PropertyType;
        // Has to run before the IEnumerable test below, because string and byte[] implement
        // IEnumerable but must still become tags.
        if (IsSimpleOpcType(propType))
        {
          ProcessSimpleProperty(
            propType,
            prop.Name,
            nextPath,
            nextTag,
            tags,
            fieldPathMap,
            subSettings);

          continue;
        }

        // Arrays and collections get no tags. A property whose type equals the type being walked
        // is not followed, which stops direct self-nesting.
        if (propType.IsArray || typeof(IEnumerable).IsAssignableFrom(propType) || propType == currentType)
        {
          continue;
        }

        ReflectPropertiesRecursive(
          currentType: propType,
          pathPrefix: nextPath,
          tagPrefix: nextTag,
          tags: tags,
          fieldPathMap: fieldPathMap,
          subSettings: subSettings);
      }
    }

    /// <summary>
    /// Builds one tag for a leaf field. An enum field carries its value-to-name table as UOM. The
    /// placeholder segments come from the flattened tag name, which includes any TagnamePrefix,
    /// split against TopicDefinition.
    /// </summary>
    private static void ProcessSimpleProperty(
      Type propType,
      string propName,
      string fieldPath,
      string flattenedTag,
      List<Tag> tags,
      Dictionary<string, string> fieldPathMap,
      Settings.Subscription subSettings)
    {
      Dictionary<short, string> enumUom = null;
      if (propType.IsEnum)
      {
        enumUom = GetEnumUom(propType);
      }

      var flattenedSegments = BuildTopicSegmentDictionary(
        topic: flattenedTag,
        topicDefinition: subSettings?.TopicDefinition);

      // Written after the segment dictionary is built, so "fieldPath" and "fieldName" win over a
      // TopicDefinition segment of the same name. The dictionary ignores case, so "FieldName"
      // would be replaced too.
      flattenedSegments["fieldPath"] = fieldPath;
      flattenedSegments["fieldName"] = propName;

      var fields = ReplaceMetadataPlaceholders(
        subSettings,
        topicSegments: flattenedSegments);

      tags.Add(new Tag
      {
        Name = flattenedTag,
        Fields = fields,
        UOM = enumUom
      });

      // Records the relative path to tag name link that ProcessNotification later follows to route
      // each field value to its tag.
      fieldPathMap[fieldPath] = flattenedTag;
    }

    /// <summary>
    /// Maps each enum value, converted to short, to its name. A value outside the short range makes
    /// Convert.ChangeType throw OverflowException, and two names sharing one value make
    /// ToDictionary throw on the duplicate key. Either exception is caught in
    /// AnalyzeAndCreateFlattenedTagsAsync, which then returns only the tags built so far.
    /// </summary>
    private static Dictionary<short, string> GetEnumUom(Type enumType)
    {
      if (!enumType.IsEnum)
      {
        return null;
      }

      return Enum.GetValues(enumType)
        .Cast<object>()
        .ToDictionary(
          v => (short)Convert.ChangeType(v, typeof(short)),
          v => Enum.GetName(enumType, v) ?? v.ToString());
    }

    private static string GetCSharpTypeName(Type t)
    {
      return t.FullName ?? "System.Object";
    }

    /// <summary>
    /// Checks the configuration in a fixed order (URL present, URL usable, password warning,
    /// subscriptions present, placeholders valid) and stops at the first failure. It returns a
    /// completed task in every case. The lifetime token is stored first, so ProbeConnectionAsync
    /// can use it even when startup stops early.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
      _lifetime = cancellationToken;
      if (string.IsNullOrWhiteSpace(_settings.Url))
      {
        _logger.LogCritical("{Component} '{Setting}' is not configured", Component, nameof(Settings.Url));

        _connectionState.Report(PluginConnectionResult.Refused(UrlMissing));

        return Task.CompletedTask;
      }

      // The configuration accepts any text, so an unusable address has to surface somewhere that can be read.
      var urlProblem = UrlProblem(_settings.Url);

      if (urlProblem != null)
      {
        _logger.LogCritical("{Component} '{Setting}' is not usable: {Problem}", Component, nameof(Settings.Url), urlProblem);

        _connectionState.Report(PluginConnectionResult.Refused(urlProblem));

        return Task.CompletedTask;
      }

      if (!string.IsNullOrWhiteSpace(_settings.Username) && string.IsNullOrWhiteSpace(_settings.Password))
      {
        // A user name without a password only produces a warning. The session is still attempted,
        // with the password as configured.
        _logger.LogWarning("{Component} '{Setting}' is not configured", Component, nameof(Settings.Password));
      }

      if (_settings.Subscriptions == null || _settings.Subscriptions.Count == 0)
      {
        _logger.LogCritical("{Component} '{Setting}' are not configured", Component, nameof(Settings.Subscriptions));

        _connectionState.Report(PluginConnectionResult.Refused(SubscriptionsMissing));

        return Task.CompletedTask;
      }

      // Startup is fire-and-forget, so a bad placeholder is logged here and the plugin does not start.
      foreach (var s in _settings.Subscriptions.Where(s => s != null))
      {
        try
        {
          // Validate throws MetadataPlaceholderException, so one bad subscription stops the start
          // of the whole plugin.
          MetadataPlaceholders.Validate(s.Fields, DescribeSubscription(s));
        }
        catch (MetadataPlaceholderException ex)
        {
          _logger.LogCritical("{Component} configuration error: {Error}", Component, ex.Message);

          return Task.CompletedTask;
        }
      }

      // Not awaited, so connection problems surface only through the log and the connection
      // reporter. ConnectAsync catches every exception itself, so the discarded task does not
      // carry an error.
      ConnectAsync(cancellationToken).ConfigureAwait(false);

      return Task.CompletedTask;
    }

    /// <summary>
    /// Says what is wrong with an OPC UA URL, or returns null when the URL can be used, so a bad address stops at
    /// startup rather than waiting on the first connection attempt.
    /// </summary>
    internal static string UrlProblem(string url)
    {
      if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || !u.Scheme.StartsWith("opc.", StringComparison.OrdinalIgnoreCase))
      {
        return $"The server URL '{url}' is not a valid OPC UA endpoint URL (expected opc.tcp://host:port/path).";
      }

      return null;
    }

    // healthy only once the cached connection is genuinely present
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(_settings.Url))
      {
        return Task.FromResult(PluginConnectionResult.Refused(UrlMissing));
      }

      var urlProblem = UrlProblem(_settings.Url);

      if (urlProblem != null)
      {
        return Task.FromResult(PluginConnectionResult.Refused(urlProblem));
      }

      if (_settings.Subscriptions == null || _settings.Subscriptions.Count == 0)
      {
        return Task.FromResult(PluginConnectionResult.Refused(SubscriptionsMissing));
      }

      // A live session is not the whole answer: while reconnecting there is still a session here. The reporter says which it is.
      if (!_reconnecting && _session is { Connected: true })
      {
        return Task.FromResult(PluginConnectionResult.Connected);
      }

      // No session at all: try to connect now instead of leaving a dropped server to be found at publish time.
      if (!_reconnecting && !_disposed && !_lifetime.IsCancellationRequested)
      {
        _ = ConnectAsync(_lifetime);
      }

      return Task.FromResult(_connectionState.LastOrConnecting($"Not connected to OPC UA server {_settings.Url}; reconnecting."));
    }

    /// <summary>
    /// Runs only when a session exists. It takes the reconnect semaphore so that ReconnectComplete
    /// cannot swap the session while the keep-alive handler is detached and the reconnect handler
    /// is disposed. Subscriptions are then disposed and the session is closed. Exceptions are
    /// logged and not rethrown.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
      _disposed = true;

      try
      {
        if (_session != null)
        {
          _logger.LogInformation("{Component} disconnecting ...", Component);

          await _reconnectSemaphor.WaitAsync();

          if (_session != null)
          {
            // Detached first, so that a keep-alive arriving during shutdown cannot start a
            // reconnect of a session that is being closed.
            _session.KeepAlive -= KeepAlive;
          }

          _reconnectHandler?.Dispose();
          _reconnectHandler = null;

          _reconnectSemaphor.Release();

          foreach (var sub in _subscriptions.Values)
          {
            sub.Dispose();
          }

          if (_session != null)
          {
            await _session.CloseAsync();
          }

          _matchedNodes.Clear();
          _subscribedNodes.Clear();
          _subscriptions.Clear();
          _complexItemMappings.Clear();

          _logger.LogInformation("{Component} disconnected", Component);
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "{Component} failed to disconnect: {Exception}", Component, ex.Message);
      }
    }

    /// <summary>
    /// Only one connection attempt runs at a time. After the first successful session the
    /// browse-and-subscribe loop is started. A later success only requests a browse, because
    /// replacing the session in CreateSessionAsync cleared every subscription, and the loop has to
    /// create the monitored items again on the new session.
    /// </summary>
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
      if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
      {
        return;
      }

      try
      {
        if (await CreateSessionAsync(cancellationToken).ConfigureAwait(false))
        {
          if (Interlocked.Exchange(ref _subscribeLoopStarted, 1) == 0)
          {
            // Not awaited. The loop runs until the lifetime token is cancelled and handles its own
            // errors.
            SubscribeAsync(cancellationToken);
          }
          else
          {
            RequestBrowseCycle();
          }
        }
      }
      catch (OperationCanceledException e)
      {
        _logger.LogInformation(e, "{Component} initialization cancelled", Component);
      }
      catch (Exception e)
      {
        _logger.LogError(e, "{Component} could not set up its connection: {Exception}", Component, e.Message);

        // Only errors from outside the retry loop of CreateSessionAsync get here, for example the
        // ArgumentException that ResolveSecurityPolicy throws for an unknown policy name. Such an
        // exception is not a ServiceResultException, so it is reported as unreachable with
        // "stopped retrying".
        _connectionState.Report(ClassifySetupFailure(e));
      }
      finally
      {
        // Clears the gate even after a failure, so a later probe or restart can try to connect
        // again.
        Volatile.Write(ref _connecting, 0);
      }
    }

    /// <summary>
    /// Says what it finally classified a dead connection setup as. Refusal means the server denied the connection and retrying will not change that; unreachable means the
    /// retrying stopped before reaching it.
    /// </summary>
    internal PluginConnectionResult ClassifySetupFailure(Exception ex)
    {
      if (!IsRefusal(ex))
      {
        return PluginConnectionResult.Unreachable($"The connection to OPC UA server {_settings.Url} stopped retrying: {PluginFailure.Describe(ex)}");
      }

      return PluginConnectionResult.Refused($"OPC UA server {_settings.Url} refused the connection: {PluginFailure.Describe(ex)}");
    }

    /// <summary>
    /// Builds the configuration, checks the certificate and resolves security once, then retries
    /// the endpoint, session and initialization until one succeeds or the token is cancelled. It
    /// returns true on success and false when cancellation ends the loop, while a cancelled delay
    /// instead throws OperationCanceledException to the caller.
    /// </summary>
    private async Task<bool> CreateSessionAsync(CancellationToken cancellationToken)
    {
      // Report that the connection is being made, unless it is already known to be alive.
      if (_connectionState.Last.State != PluginConnectionState.Connected)
      {
        _connectionState.Report(PluginConnectionResult.Connecting());
      }

      // create the client application configuration
      // Pass the certificate store paths (defaults are Windows-only PKI paths
      // '%CommonApplicationData%\...' that fail to resolve / create on Linux/macOS).
      var applicationConfiguration = CreateApplicationConfiguration(_settings, _certificatesPath);

      // create the application instance
      var application = new ApplicationInstance
      {
        ApplicationName = "Selravo Historian OPCUA plugin",
        ApplicationType = ApplicationType.Client,
        ApplicationConfiguration = applicationConfiguration
      };

      // check the application certificate
      _logger.LogInformation("{Component} check application certificate ...", Component);

      // An invalid certificate only logs a warning, and the session attempt goes ahead.
      bool haveAppCertificate = await application.CheckApplicationInstanceCertificate(
        silent: false,
        minimumKeySize: 2048);

      if (!haveAppCertificate)
      {
        _logger.LogWarning("{Component} application certificate invalid", Component);
      }

      // set the endpoint security
      string securityPolicy = ResolveSecurityPolicy(_settings);

      _logger.LogInformation("{Component} security policy set to {Policy}", Component, securityPolicy);

      // The mode depends on the resolved policy: a None policy always yields mode None.
      MessageSecurityMode securityMode = ResolveSecurityMode(
        _settings,
        securityPolicy);

      _logger.LogInformation("{Component} security mode set to {Mode}", Component, securityMode.ToString());

      // create the session factory
      TraceableSessionFactory sessionFactory = TraceableSessionFactory.Instance;

      // user identity
      if (_settings.Username != null)
      {
        _userIdentity = new UserIdentity(_settings.Username, _settings.Password);
      }

      while(!cancellationToken.IsCancellationRequested)
      {
        try
        {
          // create the endpoint
          ConfiguredEndpoint endpoint = CreateConfiguredEndpoint(
            application,
            applicationConfiguration,
            _settings.Url,
            securityPolicy,
            securityMode);

          // create the session
          _logger.LogInformation("{Component} creating session on {Url} ...", Component, _settings.Url);

          ISession session = await sessionFactory.CreateAsync(
            configuration: applicationConfiguration,
            endpoint: endpoint,
            updateBeforeConnect: false,
            checkDomain: false,
            sessionName: application.ApplicationName,
            sessionTimeout: _settings.SessionTimeout ?? (uint)60 * 1000,
            identity: _userIdentity,
            preferredLocales: null /* preferredLocales */,
            ct: cancellationToken).ConfigureAwait(false);

          if (session != null && session.Connected)
          {
            // Replace the previous session, releasing it once the new one is in place.
            ISession toRelease = _session;

            _session = session;

            if (toRelease != null && toRelease != session)
            {
              foreach (var sub in _subscriptions.Values)
              {
                sub.Dispose();
              }

              _subscriptions.Clear();
              _subscribedNodes.Clear();
              lock (_complexItemMappings)
              {
                _complexItemMappings.Clear();
              }

              toRelease.Dispose();
            }

            // Runs after _session points at the new session. If it throws, the catch below reports
            // the failure and the loop tries again after RetryInterval.
            await InitializeSessionAsync(session, cancellationToken);

            _logger.LogInformation("{Component} successfully created session", Component);

            // Ends any reconnect state, so ProbeConnectionAsync can report Connected again.
            _reconnecting = false;

            _connectionState.Report(PluginConnectionResult.Connected);

            return true;
          }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
          throw;
        }
        catch (Exception ex)
        {
          _logger.LogWarning(ex, "{Component} failed to create session: {Exception}", Component, ex.Message);

          _connectionState.Report(ClassifyFailure(ex));

          // Cancellation during this wait throws out of the method to ConnectAsync, which logs it
          // as a cancelled start.
          await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
        }
      }

      return false;
    }

    /// <summary>
    /// A refused session and a server that cannot be reached are different outcomes, and only one of them means configuration. Anything that is not an explicit refusal is treated as the retryable kind.
    /// </summary>
    internal PluginConnectionResult ClassifyFailure(Exception ex)
    {
      if (!IsRefusal(ex))
      {
        return PluginConnectionResult.Unreachable($"Cannot reach OPC UA server {_settings.Url}: {PluginFailure.Describe(ex)}");
      }

      return PluginConnectionResult.Refused($"OPC UA server {_settings.Url} refused the connection: {PluginFailure.Describe(ex)}");
    }

    /// <summary>The explicit rejections the server can return while a session or an endpoint is being set up.</summary>
    internal static bool IsRefusal(Exception ex)
    {
      var pending = new Stack<Exception>();

      pending.Push(ex);

      while (pending.Count > 0)
      {
        var current = pending.Pop();

        if (current is ServiceResultException se)
        {
          if (IsRefusal(se.StatusCode))
          {
            return true;
          }

          // The outer code is sometimes only the wrapper; the specific refusal is one level in.
          for (var r = se.Result; r != null; r = r.InnerResult)
          {
            if (IsRefusal(r.StatusCode.Code))
            {
              return true;
            }
          }
        }

        if (current is AggregateException ag)
        {
          foreach (var inner in ag.InnerExceptions)
          {
            pending.Push(inner);
          }
        }
        else if (current.InnerException is { } next)
        {
          pending.Push(next);
        }
      }

      return false;
    }

    /// <summary>Compares the code with its low 16 bits masked off against the known certificate, security and identity rejections.</summary>
    internal static bool IsRefusal(uint statusCode)
    {
      return (statusCode & 0xFFFF_0000) switch
      {
        0x8012_0000 or
        0x8013_0000 or
        0x8014_0000 or
        0x8015_0000 or
        0x8016_0000 or
        0x8017_0000 or
        0x8018_0000 or
        0x8019_0000 or
        0x801A_0000 or
        0x801B_0000 or
        0x801C_0000 or
        0x801D_0000 or
        0x801E_0000 or
        0x801F_0000 or
        0x8020_0000 or
        0x8021_0000 or
        0x8054_0000 or
        0x8055_0000 or
        0x8057_0000 or
        0x8058_0000 or
        0x8059_0000 or
        0x810D_0000 or
        0x8114_0000
        => true,
      _ => false
      };
    }


    /// <summary>
    /// One iteration is one cycle: clear the matches, browse every topic, subscribe the new matches
    /// per index, log, raise BrowseCycleCompleted, then wait. An error in any step is logged, and
    /// the loop waits before the next cycle, so a failing server is not browsed in a tight loop.
    /// Cancellation ends the loop.
    /// </summary>
    public async Task SubscribeAsync(CancellationToken cancellationToken)
    {
      while(!cancellationToken.IsCancellationRequested)
      {
        try
        {
          var cycleWatch = Stopwatch.StartNew();
          _logger.LogInformation("{Component} subscription browsing started", Component);
          lock (_matchedNodesLock)
          {
            _matchedNodes.Clear();
          }

          await RunBrowseTasksAsync(cancellationToken).ConfigureAwait(false);

          // All browse tasks have finished at this point, so the keys are read without the lock.
          // An index with no match this cycle has no key and is skipped.
          foreach (int index in _matchedNodes.Keys)
          {
            await ProcessMatchedNodesForSubscriptionAsync(index, cancellationToken).ConfigureAwait(false);
          }

          cycleWatch.Stop();
          int matched;
          lock (_matchedNodesLock)
          {
            matched = _matchedNodes.Values.Sum(l => l.Count);
          }

          var subscribed = _subscribedNodes.Values.Sum(l => l.Count);
          _logger.LogInformation(
            "{Component} subscription cycle finished in {Elapsed}ms, {Matched} nodes matched, {Subscribed} total subscribed.",
            Component,
            cycleWatch.ElapsedMilliseconds,
            matched,
            subscribed);

          BrowseCycleCompleted?.Invoke(this, new BrowseCycleCompletedEventArgs(matched, subscribed, cycleWatch.Elapsed));

          await WaitForNextCycleAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException e)
        {
          _logger.LogInformation(e, "{Component} subscription browsing cancelled", Component);
          break;
        }
        catch (Exception e)
        {
          _logger.LogWarning(e, "{Component} failed while subscribing to nodes. {Exception}", Component, e.Message);

          // The browse signal can still cut this wait short, so a reconnect right after a failed
          // cycle triggers a new browse at once.
          await WaitForNextCycleAsync(cancellationToken).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Waits out the refresh interval, cut short if the session is re-established first. Missing a cycle after a reconnect is the worst moment to miss one: new tags stop arriving,
    /// and an operator has been told that normal service has returned.
    /// </summary>
    private async Task WaitForNextCycleAsync(CancellationToken cancellationToken)
    {
      // BrowseInterval is in minutes, with 30 as the default. WaitAsync returns true when it
      // consumes the signal and false when the interval runs out, and cancellation throws.
      var interval = TimeSpan.FromMinutes(_settings.BrowseInterval ?? 30);

      if (await _browseSignal.WaitAsync(interval, cancellationToken).ConfigureAwait(false))
      {
        _logger.LogInformation("{Component} session reconnected, browsing again without waiting for the refresh interval", Component);
      }
    }

    /// <summary>
    /// Only one retained slot, so reconnects that land together cannot stack a backlog of browses: the one already queued covers the rest.
    /// The slot is cleared at the start of each browse, so asking during a browse wakes the wait that follows it rather than waiting one more cycle.
    /// </summary>
    private void RequestBrowseCycle()
    {
      // Two callers can both see a count of 0. The second Release would then go over the maximum
      // of 1, and the SemaphoreFullException it throws is swallowed, which leaves the single
      // pending request in place.
      if (_browseSignal.CurrentCount == 0)
      {
        try
        {
          _browseSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
      }
    }

    /// <summary>
    /// Each browse task gets its own Browser on the current session. It follows forward references
    /// only and returns only Variable and Object nodes. Negative page sizes are clamped to 0, and
    /// in OPC UA a value of 0 places no client limit on references per node.
    /// </summary>
    private Browser CreateBrowser()
    {
      return new Browser(_session)
      {
        BrowseDirection = BrowseDirection.Forward,
        NodeClassMask = (uint)(NodeClass.Variable | NodeClass.Object),
        // References returned per browse page.
        MaxReferencesReturned = (uint)Math.Max(0, _settings.MaxReferencesPerBrowse ?? 1000)
      };
    }

    /// <summary>
    /// Starts one task per (subscription, topic) pair. The gate lets at most ConcurrentBrowses of
    /// them, and at least 1, run BrowseManager at a time. Example: 2 subscriptions with 3 topics
    /// each and ConcurrentBrowses 2 give 6 tasks, with no more than 2 browsing at once.
    /// BrowseManager is synchronous and holds its thread while it browses.
    /// </summary>
    private async Task RunBrowseTasksAsync(CancellationToken cancellationToken)
    {
      var tasks = new List<Task>();

      int concurrency = Math.Max(1, _settings.ConcurrentBrowses ?? 1);

      using var gate = new SemaphoreSlim(concurrency, concurrency);

      foreach ((var subscription, int index) in _settings.Subscriptions?.Select((s, idx) => (s, idx)) ?? Enumerable.Empty<(Settings.Subscription, int)>())
      {
        if (subscription.Topics != null)
        {
          foreach (var topic in subscription.Topics)
          {
            tasks.Add(
              Task.Run(
                function: async () =>
                {
                  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                  try
                  {
                    BrowseManager(index, topic, cancellationToken);
                  }
                  finally
                  {
                    gate.Release();
                  }
                },
                cancellationToken: cancellationToken));
          }
        }
      }

      // A gate wait cancelled by the token surfaces here as OperationCanceledException, and
      // SubscribeAsync then leaves its loop.
      await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Filter and topic checks for one variable reference found while browsing, then records it as matched.
    /// </summary>
    private void ProcessVariableNode(ReferenceDescription rd, List<string> nodeSegments, int subscriptionIndex)
    {
      // The index is the node's position in the enumeration in RunBrowseTasksAsync, so it selects
      // the same subscription that started this browse.
      var subSettings = _settings.Subscriptions?[subscriptionIndex];

      if (subSettings == null)
      {
        return;
      }

      // fullPath is the dotted form of the same segments, used for the filter and for logging.

      string fullPath = string.Join(".", nodeSegments);

      if (!string.IsNullOrWhiteSpace(subSettings.Filter))
      {
        var r = _regexCache.GetOrAdd(subSettings.Filter, p => new Regex(p, RegexOptions.Compiled));

        if (r.IsMatch(fullPath))
        {
          // filtered out.
          return;
        }
      }

      if (subSettings.Topics != null)
      {
        foreach (var topic in subSettings.Topics)
        {
          if (OpcUaTopicMatcher.MatchesTopicSegments(topic, nodeSegments))
          {
            AddMatchedNode(
              subscriptionIndex,
              new NodeInfo
              {
                Segments = nodeSegments.ToList(),
                NodeId = rd.NodeId,
              });

            _logger.LogDebug(
              "{Component} subscription[{Index}] matched {Tagname}",
              Component,
              subscriptionIndex,
              fullPath);

            break;
          }
        }
      }
    }

    /// <summary>
    /// Subscribes to nodes newly matched for subscription <paramref name="index"/>. Runs after the browse phase and sends the whole new match set in one batch rather than one node per call.
    /// </summary>
    private async Task ProcessMatchedNodesForSubscriptionAsync(int index, CancellationToken cancellationToken)
    {
      var alreadySubscribed = _subscribedNodes.TryGetValue(index, out var existing)
        ? existing
        : new List<NodeInfo>();

      List<NodeInfo> newMatches;

      lock (_matchedNodesLock)
      {
        newMatches = _matchedNodes[index]
          .Where(node => !alreadySubscribed.Any(sub =>
          {
            if (sub.NodeId is not null && node.NodeId is not null)
            {
              // Both ids are resolved against the session's namespace table, so an id given by
              // namespace URI and one given by namespace index compare equal.
              var subId = ExpandedNodeId.ToNodeId(sub.NodeId, _session.NamespaceUris);
              var nodeId = ExpandedNodeId.ToNodeId(node.NodeId, _session.NamespaceUris);
              if (subId.Equals(nodeId))
              {
                return true;
              }
            }
            return sub.Name == node.Name;
          }))
          .ToList();
      }

      if (newMatches.Count == 0)
      {
        return;
      }

      await ProcessSubscriptionMatchesAsync(index, newMatches, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets or creates the server subscription for the index and reads the DataType of every new
    /// node in one request. It then builds a tag and a monitored item for each node, applies all
    /// items together, publishes the tags and records the nodes as subscribed. A failed read ends
    /// the batch before any node is recorded, so the same nodes are tried again next cycle.
    /// </summary>
    private async Task ProcessSubscriptionMatchesAsync(
      int index,
      List<NodeInfo> newMatches,
      CancellationToken cancellationToken)
    {
      _logger.LogInformation(
        "{Component} Subscription[{Index}] processing {Count} newly-matched nodes.",
        Component, index, newMatches.Count);

      if (!_subscriptions.TryGetValue(index, out Subscription subscription))
      {
        _logger.LogInformation(
          "{Component} Subscription[{Index}] creating new OPC UA Subscription object.",
          Component, index);

        // PublishingInterval defaults to 1000 ms per subscription. LifetimeCount 30 is three times
        // KeepAliveCount 10, which is the smallest ratio OPC UA allows between the two.
        subscription = new Subscription(_session.DefaultSubscription)
        {
          DisplayName = $"Subscription[{index}]",
          PublishingEnabled = true,
          PublishingInterval = _settings.Subscriptions?[index]?.Interval ?? 1000,
          KeepAliveCount = 10,
          LifetimeCount = 30,
          SequentialPublishing = true,
        };

        _session.AddSubscription(subscription);

        // The subscription is created on the server before it is stored. If CreateAsync throws,
        // the exception ends this cycle, and the next cycle tries to create it again.
        await subscription.CreateAsync(cancellationToken).ConfigureAwait(false);

        _subscriptions[index] = subscription;
      }

      var monitoredItemsToAdd = new List<MonitoredItem>();
      var tagsForThisBatch = new List<Tag>();
      var nodesBatchProcessed = new List<NodeInfo>();

      _logger.LogDebug(
        "{Component} Subscription[{Index}] reading DataTypes for {Count} nodes.",
        Component, index, newMatches.Count);

      // One read per node in the same order as newMatches, so result j belongs to newMatches[j].
      var readRequests = new ReadValueIdCollection(
        newMatches.Select(n => new ReadValueId
        {
          NodeId = (NodeId)n.NodeId,
          AttributeId = Attributes.DataType
        })
      );

      DataValueCollection dataValues;
      DiagnosticInfoCollection diagnosticInfos;

      try
      {
        _session.Read(
          requestHeader: null,
          maxAge: 0,
          timestampsToReturn: TimestampsToReturn.Neither,
          nodesToRead: readRequests,
          results: out dataValues,
          diagnosticInfos: out diagnosticInfos);
      }
      catch (Exception e)
      {
        _logger.LogWarning(e, "{Component} batch attribute Read failed: {Message}", Component, e.Message);
        return;
      }

      for (int j = 0; j < newMatches.Count; j++)
      {
        var nodeInfo = newMatches[j];

        // A result list shorter than the request skips only the nodes it lacks.
        if (dataValues == null || j >= dataValues.Count)
        {
          _logger.LogWarning(
            "{Component} Missing DataType read result for node {NodeId}. Skipping.",
            Component, nodeInfo.NodeId);

          continue;
        }

        var dataValue = dataValues[j];

        // A node needs a good status and a NodeId value to continue. The pattern binds dataTypeId
        // only on that path.
        if (!StatusCode.IsGood(dataValue.StatusCode) ||
            dataValue.Value is not NodeId dataTypeId)
        {
          _logger.LogWarning(
            "{Component} Failed to read DataType for node {NodeId}. Status {StatusCode}. Skipping node.",
            Component, nodeInfo.NodeId, dataValue.StatusCode);

          continue;
        }

        var currentSettings = _settings.Subscriptions?[index];
        string simpleName = nodeInfo.Name ?? "NodeNameNotFound";
        simpleName = OpcUaTopicMatcher.ApplyIgnoreParts(simpleName, currentSettings?.IgnoreParts);

        // The prefix is joined with a dot. Example: prefix "Site" and name "Line1.Temp" give
        // "Site.Line1.Temp".
        string baseTagName = string.IsNullOrEmpty(currentSettings?.TagnamePrefix)
          ? simpleName
          : $"{currentSettings.TagnamePrefix}.{simpleName}";

        try
        {
          List<Tag> createdTags;
          ComplexItemFieldMapping mapping;

          // IsTypeOf also accepts subtypes of Structure. Without a type tree every node takes the
          // simple branch.
          if (_session.TypeTree is { } typeTree && typeTree.IsTypeOf(dataTypeId, DataTypeIds.Structure))
          {
            _logger.LogInformation(
              "{Component} Node {NodeId} ('{Name}') identified as complex type {DataTypeId}. Analyzing structure...",
              Component, nodeInfo.NodeId, baseTagName, dataTypeId);

            (createdTags, mapping) = await AnalyzeAndCreateFlattenedTagsAsync(
              complexNodeId: (NodeId)nodeInfo.NodeId,
              baseTagName: baseTagName,
              dataTypeId: dataTypeId,
              subscriptionSettings: currentSettings,
              cancellationToken: cancellationToken);

            if (createdTags.Count > 0)
            {
              tagsForThisBatch.AddRange(createdTags);

              // Handles come from the same counter for complex and simple items, and the handle keys
              // _complexItemMappings, which is how ProcessNotification tells complex items apart.
              uint allocatedClientHandle = _nextClientHandle++;

              var flattenedItem = new MonitoredItem(allocatedClientHandle)
              {
                StartNodeId = (NodeId)nodeInfo.NodeId,
                AttributeId = Attributes.Value,
                DisplayName = baseTagName,
                MonitoringMode = MonitoringMode.Reporting,
                SamplingInterval = subscription.PublishingInterval > 0
                  ? subscription.PublishingInterval / 2
                  : -1,
                QueueSize = 10,
                DiscardOldest = true
              };

              flattenedItem.Notification += ProcessNotification;

              monitoredItemsToAdd.Add(flattenedItem);

              lock (_complexItemMappings)
              {
                _complexItemMappings[allocatedClientHandle] = mapping;
              }

              nodesBatchProcessed.Add(nodeInfo);

              // Add to cache
              var cached = new CachedNodeInfo
              {
                NodeIdString = nodeInfo.NodeId?.ToString() ?? string.Empty,
                BaseTagName = baseTagName,
                IsComplex = true,
                DataTypeIdString = dataTypeId.ToString(),
                FieldPathMap = new Dictionary<string, string>(mapping.FieldPathToTagNameMap)
              };
              AddNodeToCache(index, cached);

              _logger.LogInformation(
                "{Component} Created {TagCount} flattened tags and monitoring for complex node '{Name}'.",
                Component, createdTags.Count, baseTagName);
            }
            else
            {
              _logger.LogWarning(
                "{Component} Analysis of complex node '{Name}' (DataType {DataTypeId}) yielded no tags. Skipping monitoring.",
                Component, baseTagName, dataTypeId);
            }
          }
          else
          {
            string typeName = ConvertDataTypeName(
              opcUaTypeName: GetOpcDataTypeNameForNode(dataTypeId),
              isSimpleName: false);

            // For simple nodes the placeholder segments come from the browse path segments. For
            // structure fields, ProcessSimpleProperty splits the flattened tag name instead, which
            // includes TagnamePrefix and the ignored parts.
            var fieldSegments = OpcUaTopicMatcher.BuildTopicSegmentDictionary(
              nodeSegments: nodeInfo.Segments,
              topicDefinition: currentSettings?.TopicDefinition);

            var fields = ReplaceMetadataPlaceholders(
              subscription: currentSettings,
              topicSegments: fieldSegments);

            var simpleTag = new Tag
            {
              Name = baseTagName,
              Fields = fields
            };

            tagsForThisBatch.Add(simpleTag);

            // Queue size 1 and sampling interval -1 report only the latest value at the publishing
            // rate.
            var simpleItem = new MonitoredItem(_nextClientHandle++)
            {
              StartNodeId = (NodeId)nodeInfo.NodeId,
              AttributeId = Attributes.Value,
              DiscardOldest = true,
              MonitoringMode = MonitoringMode.Reporting,
              QueueSize = 1,
              SamplingInterval = -1,
              DisplayName = baseTagName,
            };

            simpleItem.Notification += ProcessNotification;

            monitoredItemsToAdd.Add(simpleItem);

            nodesBatchProcessed.Add(nodeInfo);

            // A type that does not resolve to a built-in type is cached with a null code.
            BuiltInType builtInTypeCode = Opc.Ua.TypeInfo.GetBuiltInType(dataTypeId, _session.TypeTree);

            var cachedSimple = new CachedNodeInfo
            {
              NodeIdString = nodeInfo.NodeId?.ToString() ?? string.Empty,
              BaseTagName = baseTagName,
              IsComplex = false,
              DataTypeIdString = dataTypeId.ToString(),
              BuiltInTypeCode = builtInTypeCode != BuiltInType.Null ? (int?)builtInTypeCode : null
            };
            AddNodeToCache(index, cachedSimple);
          }
        }
        catch (Exception e)
        {
          _logger.LogError(
            e,
            "{Component} Failed to process node {NodeId} ('{Name}') during subscription: {ErrorMessage}",
            Component, nodeInfo.NodeId, baseTagName, e.Message);
        }
      }

      if (monitoredItemsToAdd.Count > 0)
      {
        _logger.LogDebug(
          "{Component} Subscription[{Index}] applying changes to add {ItemCount} items.",
          Component, index, monitoredItemsToAdd.Count);

        subscription.AddItems(monitoredItemsToAdd);

        // The items are created on the server here. The tags are published and the nodes recorded
        // only after this succeeds, so a failure leaves the whole batch to be tried again next
        // cycle.
        await subscription.ApplyChangesAsync(cancellationToken).ConfigureAwait(false);

        if (tagsForThisBatch.Count > 0)
        {
          // Tag names that were already published are filtered out, so a batch rebuilt after
          // reconnecting does not announce tags that already exist.
          PublishTagsSafely(tagsForThisBatch);
        }

        if (!_subscribedNodes.ContainsKey(index))
        {
          _subscribedNodes[index] = new List<NodeInfo>();
        }

        _subscribedNodes[index].AddRange(nodesBatchProcessed);

        _logger.LogInformation(
          "{Component} Subscription[{Index}] added {ItemCount} new monitored items.",
          Component, index, monitoredItemsToAdd.Count);
      }
      else
      {
        _logger.LogInformation(
          "{Component} Subscription[{Index}] found no new valid nodes to monitor in this batch.",
          Component, index);
      }

      _logger.LogInformation(
        "{Component} Subscription[{Index}] now monitoring {Count} nodes",
        Component, index,
        _subscribedNodes.TryGetValue(index, out var subscribed) ? subscribed.Count : 0);

      // Asks the server to send the current values again, so new items get a first value without
      // waiting for it to change.
      if (!subscription.ResendData())
      {
        _logger.LogWarning(
          "{Component} Subscription[{Index}] was unable to retrieve initial values for new items (ResendData method not supported by server or failed).",
          Component, index);
      }
    }

    /// <returns>A tuple containing the list of generated simple tags and the mapping for this complex node.</returns>
    private async Task<(List<Tag> Tags, ComplexItemFieldMapping FieldMapping)> AnalyzeAndCreateFlattenedTagsAsync(
      NodeId complexNodeId,
      string baseTagName,
      NodeId dataTypeId,
      Settings.Subscription subscriptionSettings,
      CancellationToken cancellationToken)
    {
      var tags = new List<Tag>();

      var mapping = new ComplexItemFieldMapping
      {
        OriginalNodeDisplayName = baseTagName,
        DataTypeId = dataTypeId,
      };

      try
      {
        if (!_decodedTypeCache.TryGetValue(dataTypeId, out var decodedType))
        {
          // get all types defined by the server.
          var referenceTypes = _complexTypeSystem.GetDefinedTypes();

          // check if specified type is defined by server.
          if (decodedType == null)
          {
            decodedType = await _complexTypeSystem.LoadType(dataTypeId, false, false, cancellationToken);
          }

          _decodedTypeCache[dataTypeId] = decodedType;
        }

        mapping.DecodedType = decodedType;

        if (decodedType == null)
        {
          _logger.LogWarning("{Component} System.Type for DataType {DataTypeId} could not be resolved", Component, dataTypeId);
          return (tags, mapping);
        }

        // The path prefix starts empty, so the map keys are relative to the structure root.
        // ExtractAndBufferFlattenedValues starts from the same empty prefix, so its paths line up
        // with these keys.
        ReflectPropertiesRecursive(
          currentType: decodedType,
          pathPrefix: string.Empty,
          tagPrefix: baseTagName,
          tags: tags,
          fieldPathMap: mapping.FieldPathToTagNameMap,
          subSettings: subscriptionSettings);
      }
      catch (Exception e)
      {
        _logger.LogError(
          e,
          "{Component} Failed to analyse complex type {DataTypeId} for node {NodeId}: {Message}",
          Component, dataTypeId, complexNodeId, e.Message);
      }

      return (tags, mapping);
    }

    /// <summary>
    /// Chooses how a topic is resolved. With no base path, a wildcard topic browses the whole
    /// Objects folder, and any other topic is skipped. With a base path, the path is first resolved
    /// to a node and skipped if not found. A plain topic then goes to ProcessNonWildcardTopic, and
    /// a wildcard topic is browsed recursively from that node with the base segments as the path
    /// prefix.
    /// </summary>
    private void BrowseManager(
      int subscriptionIndex,
      string topic,
      CancellationToken cancellationToken)
    {
      bool hasWildcard = topic.Contains('#') || topic.Contains('+');
      var segments = OpcUaTopicMatcher.ParseBasePath(topic);

      var browser = CreateBrowser();
      if (segments == null)
      {
        if (!hasWildcard)
        {
          _logger.LogWarning("{Component} topic '{Topic}' is empty or invalid. Skipping.", Component, topic);
          return;
        }

        Browse(
          browser: browser,
          startNodeId: ObjectIds.ObjectsFolder,
          parentSegments: null,
          subscriptionIndex: subscriptionIndex,
          cancellationToken: cancellationToken);

        return;
      }

      var baseNodeId = FindBaseNode(browser, segments);

      if (baseNodeId == null)
      {
        _logger.LogWarning(
          "{Component} base path '{BasePath}' not found in address space. Skipping.",
          Component,
          string.Join(".", segments));

        return;
      }

      if (!hasWildcard)
      {
        ProcessNonWildcardTopic(
          browser: browser,
          nodeId: baseNodeId,
          baseSegments: segments,
          subscriptionIndex: subscriptionIndex,
          cancellationToken: cancellationToken);

        return;
      }

      Browse(
        browser: browser,
        startNodeId: baseNodeId,
        parentSegments: segments,
        subscriptionIndex: subscriptionIndex,
        cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Reads the node class of the resolved node. A Variable is matched directly with the base
    /// path. An Object has its whole subtree browsed, and ProcessVariableNode then applies the
    /// topic and the filter to each variable found. A failed read gives a null class and only a
    /// warning.
    /// </summary>
    private void ProcessNonWildcardTopic(
      Browser browser,
      NodeId nodeId,
      List<string> baseSegments,
      int subscriptionIndex,
      CancellationToken cancellationToken)
    {
      string basePath = string.Join(".", baseSegments);

      try
      {
        NodeClass? nodeClass = GetNodeClass(_session, nodeId);
        if (nodeClass == NodeClass.Variable)
        {
          var nodeInfo = new NodeInfo
          {
            Segments = baseSegments.ToList(),
            NodeId = new ExpandedNodeId(nodeId),
          };

          AddMatchedNode(subscriptionIndex, nodeInfo);

          _logger.LogDebug(
            "{Component} direct variable match for '{Path}' => NodeClass.Variable", Component, basePath);
        }
        else if (nodeClass == NodeClass.Object)
        {
          Browse(browser, nodeId, baseSegments, subscriptionIndex, cancellationToken);

          _logger.LogDebug(
            "{Component} browsed children under '{Path}' => NodeClass.Object", Component, basePath);
        }
        else
        {
          _logger.LogWarning("{Component} node '{BasePath}' is NodeClass={NodeClass}, skipping.", Component, basePath, nodeClass);
        }
      }
      catch (Exception e)
      {
        _logger.LogError(e, "{Component} exception handling nodeClass for '{BasePath}'", Component, basePath);
      }
    }

    // -------------------------
    // Browse implementations
    // -------------------------
    private void Browse(
      Browser browser,
      NodeId startNodeId,
      List<string> parentSegments,
      int subscriptionIndex,
      CancellationToken cancellationToken)
    {
      // A recursive local function descends depth first. Each level appends the child's
      // DisplayName text to the path, so the paths and tag names come from display names.
      // Variables are leaves and are never browsed further, while Objects are descended into.
      BrowseNode(startNodeId, parentSegments);

      void BrowseNode(NodeId node, List<string> segments)
      {
        // Cancellation stops the walk quietly. Matches recorded so far stay in _matchedNodes.
        if (cancellationToken.IsCancellationRequested)
        {
          return;
        }

        ReferenceDescriptionCollection browseResults;

        try
        {
          cancellationToken.ThrowIfCancellationRequested();

          browseResults = browser.Browse(node);
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (Exception e)
        {
          // A failed browse skips only this node's subtree. The caller's loop goes on with its
          // siblings.
          _logger.LogWarning(
            e,
            "{Component} browse failed on node '{Path}': {Exception} (page size {PageSize}) {Detail}",
            Component,
            segments == null ? "(root)" : string.Join(".", segments),
            e.Message,
            browser.MaxReferencesReturned,
            DescribeServiceResult(e));

          return;
        }

        foreach (ReferenceDescription rd in browseResults)
        {
          var reference = (NodeId)rd.NodeId;
          // A missing display name becomes an empty path segment.
          string name = rd.DisplayName?.Text ?? string.Empty;

          // A new list is built for each child, so sibling paths never share the parent's list.
          List<string> nodeSegments = segments == null
            ? [name]
            : [.. segments, name];

          if (rd.NodeClass == NodeClass.Variable)
          {
            ProcessVariableNode(rd, nodeSegments, subscriptionIndex);
            continue;
          }

          if (rd.NodeClass == NodeClass.Object)
          {
            BrowseNode(reference, nodeSegments);
          }
        }
      }
    }

    /// <summary>
    /// The client handle decides the path. Complex items are flattened field by field. A simple
    /// value is converted through its string form: bool first, then double, otherwise kept as it
    /// is. Example: Int32 42 gives 42.0, the string "true" gives true, and "abc" stays a string.
    /// Both ToString and TryParse use the current culture, so the round trip stays consistent.
    /// </summary>
    private void ProcessNotification(
      MonitoredItem item,
      MonitoredItemNotificationEventArgs e)
    {
      // Extract the notification value safely
      if (e.NotificationValue is not MonitoredItemNotification notification)
      {
        return;
      }

      ComplexItemFieldMapping mapping;
      bool isComplex;
      lock (_complexItemMappings)
      {
        isComplex = _complexItemMappings.TryGetValue(item.ClientHandle, out mapping);
      }

      if (isComplex)
      {
        try
        {
          // Unwrap the ExtensionObject to access the underlying deserialized complex value
          if (notification.Value.Value is ExtensionObject extensionObject && extensionObject.Body != null)
          {
            var decodedValue = extensionObject.Body;

            ExtractAndBufferFlattenedValues(
              currentObject: decodedValue,
              currentPathPrefix: string.Empty,
              mapping: mapping,
              baseQuality: notification.Value.StatusCode,
              timestamp: notification.Value.SourceTimestamp);

            // Complex notifications add to the count, but the rate is only logged on the simple
            // path below.
            _bufferCount++;
          }
          else if (notification.Value.Value != null)
          {
            _logger.LogWarning(
              "{Component} Received notification for complex item '{DisplayName}' (Handle {ClientHandle}), but value was not a valid ExtensionObject. Value Type: {ValueType}",
              Component, item.DisplayName, item.ClientHandle, notification.Value.Value.GetType().FullName);
          }
        }
        catch (Exception ex)
        {
          _logger.LogError(ex,
            "{Component} Failed processing notification for complex item '{DisplayName}' (Handle {ClientHandle}): {ErrorMessage}",
            Component, item.DisplayName, item.ClientHandle, ex.Message);
        }

        return; // Exit early after processing complex node
      }

      // If it wasn't a complex node, proceed with regular single-value buffering...
      object value = notification.Value.Value;

      if (value == null)
      {
        return;
      }

      object typedValue;
      string stringValueForDoubleCheck = value.ToString();

      // prioritize bool first.
      if (bool.TryParse(stringValueForDoubleCheck, out bool boolValue))
      {
        typedValue = boolValue;
      }
      // then try double, but handle NaN/Infinity explicitly.
      else if (double.TryParse(stringValueForDoubleCheck, out double doubleValue))
      {
        // explicitly check for NaN or Infinity before using the value.
        if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
        {
          _logger.LogWarning(
            "{Component} Received NaN or Infinity for simple tag {Tag}. Storing as null with Bad quality.",
            Component, item.DisplayName);

          typedValue = null;
          // Changing the status to Bad makes Quality return 0 for this sample.
          notification.Value.StatusCode = StatusCodes.Bad;
        }
        else
        {
          typedValue = doubleValue;
        }
      }
      else
      {
        typedValue = value;
      }

      var tvq = new TVQ
      {
        Timestamp = notification.Value.SourceTimestamp,
        Value = typedValue,
        Quality = Quality(notification.Value.StatusCode)
      };

      // The item's DisplayName was set to the tag name when the item was created, so the sample
      // goes to the tag published for it.
      DataBuffered?.Invoke(
        sender: this,
        e: new DataBufferedEventArgs(item.DisplayName, [tvq]));

      _bufferCount++;

      // Example: 5000 notifications over 12.5 seconds log 400 points per second, and then the
      // count and the window start are reset.
      var currentTime = DateTime.Now;
      var duration = currentTime - _bufferDatetime;
      if (duration.TotalSeconds > 10)
      {
        double rate = _bufferCount / duration.TotalSeconds;
        _bufferCount = 0;
        _bufferDatetime = DateTime.Now;
        _logger.LogDebug("{Component} buffering at {Rate} points/second", Component, rate.ToString("0"));
      }

      _logger.LogTrace("{Component} buffered {Tag} value {Value}: Message {SequenceNumber}", Component, item.DisplayName, tvq, notification.Message.SequenceNumber);
    }

    /// <summary>
    /// Determine if we should skip recursion into this OPC type, as its properties
    /// are not values to flatten.
    /// </summary>
    private static bool ShouldSkipRecursionForType(Type propertyType)
    {
      return (propertyType == typeof(NodeId)
              || propertyType == typeof(ExpandedNodeId)
              || propertyType == typeof(QualifiedName)
              || propertyType == typeof(ExtensionObject)
              || propertyType == typeof(System.Type)
              || propertyType.IsPointer
              || propertyType == typeof(StatusCode)
              || propertyType == typeof(DataValue)
              || propertyType == typeof(LocalizedText));
    }

    /// <summary>
    /// Check if the struct looks like complex type like an OPC known structures.
    /// And, yes, there are tons of them declared in Opc.Ua namespace in DLLs.
    /// </summary>
    private static bool IsPotentiallyComplexValue(object value)
    {
      if (value is null)
      {
        return false;
      }

      Type type = value.GetType();

      return type.Namespace != typeof(System.Object).Namespace
             && !type.IsPrimitive
             && type != typeof(string)
             && type != typeof(DateTime)
             && type != typeof(Guid)
             && type != typeof(byte[])
             && type != typeof(System.Xml.XmlElement)
             && !type.IsEnum;
    }

    /// <summary>
    /// The three outcomes of comparing one field path with the mapped paths of a structured item.
    /// </summary>
    private enum PathRelevance
    {
      Irrelevant,
      Intermediate,
      Terminal,
    }

    /// <summary>
    /// Verify if the property path that we found in the complex data structures is where
    /// we need to go, or we are still descending, or just irrelevant.
    /// </summary>
    private static PathRelevance DeterminePathRelevance(
      string fieldPath,
      ComplexItemFieldMapping mapping)
    {
      // if the path equals to the attribute name, hooray!
      if (mapping.FieldPathToTagNameMap.ContainsKey(fieldPath))
      {
        return PathRelevance.Terminal;
      }

      // if the path starts with what we need, navigate deeper
      if (mapping.FieldPathToTagNameMap.Keys.Any(key =>
            key.StartsWith(
              value: fieldPath + ".",
              comparisonType: StringComparison.Ordinal)))
      {
        return PathRelevance.Intermediate;
      }

      // this path is waste of time, skip it!
      return PathRelevance.Irrelevant;
    }

    /// <summary>
    /// This is where the actual value extraction from the complex type on an opc
    /// structure happens.
    /// </summary>
    private void BufferTerminalValue(
      object propertyValue,
      string fieldPath,
      ComplexItemFieldMapping mapping,
      StatusCode baseQuality,
      DateTime timestamp)
    {
      // Reached only when the caller passes a path that is not a map key.
      // ProcessPropertyRecursively calls this only for paths judged Terminal.
      if (!mapping.FieldPathToTagNameMap.TryGetValue(fieldPath, out string flattenedTagName))
      {
        _logger.LogError(
          "{Component} Internal logic error: Path '{FieldPath}' was marked as terminal mapped, but TryGetValue failed for complex item '{OriginalNode}'.",
          Component, fieldPath, mapping.OriginalNodeDisplayName);

        return;
      }

      // verify if we should store the value as a string, e.g Int16[], or maybe
      // it's some kind of complex value
      object buffValue = propertyValue;

      Type valueType = propertyValue.GetType();

      if (ShouldSkipRecursionForType(valueType) || IsPotentiallyComplexValue(propertyValue))
      {
        buffValue = Convert.ToString(propertyValue, CultureInfo.InvariantCulture) ?? string.Empty;

        _logger.LogDebug(
          "{Component} Buffering excluded/complex type {Type} as string for mapped tag '{Tag}' at path '{Path}'.",
          Component, valueType.Name, flattenedTagName, fieldPath);
      }

      var tvq = new TVQ
      {
        Timestamp = timestamp,
        Value = buffValue,
        Quality = Quality(baseQuality)
      };

      DataBuffered?.Invoke(
        sender: this,
        e: new DataBufferedEventArgs(flattenedTagName, [tvq]));

      _logger.LogTrace("{Component} Buffered flattened value for {Tag} = {Value}",
        Component, flattenedTagName, buffValue);
    }

    /// <summary>
    /// This function handles a single property within a complex type, first decide whether we
    /// should descend or a value will/will not be found, and store it if found.
    /// </summary>
    private void ProcessPropertyRecursively(
      PropertyInfo property,
      object currentObject,
      string currentPathPrefix,
      ComplexItemFieldMapping mapping,
      StatusCode baseQuality,
      DateTime timestamp)
    {
      string fieldPath = string.IsNullOrEmpty(currentPathPrefix)
        ? property.Name
        : $"{currentPathPrefix}.{property.Name}";

      try
      {
        // decide what to do with this property
        PathRelevance relevance = DeterminePathRelevance(fieldPath, mapping);

        if (relevance == PathRelevance.Irrelevant)
        {
          _logger.LogTrace(
            "{Component} Skipping path '{Path}' as it's not relevant to any mapped tag.",
            Component, fieldPath);

          return;
        }

        object propertyValue = property.GetValue(currentObject);

        if (propertyValue == null)
        {
          return; // skip undiscovered values
        }

        // decide whether to recurse deeper into complex types
        bool skipRecursion = ShouldSkipRecursionForType(property.PropertyType);

        // An Intermediate path that fails these tests, such as a wrapper type or a type with no
        // properties, is only logged at trace level.
        bool shouldRecurse = relevance == PathRelevance.Intermediate
                             && IsPotentiallyComplexValue(propertyValue)
                             && !skipRecursion
                             && propertyValue.GetType().GetProperties().Length > 0;

        if (shouldRecurse)
        {
          ExtractAndBufferFlattenedValues(
            currentObject: propertyValue,
            currentPathPrefix: fieldPath,
            mapping: mapping,
            baseQuality: baseQuality,
            timestamp: timestamp);
        }
        else if (relevance == PathRelevance.Terminal)
        {
          BufferTerminalValue(
            propertyValue: propertyValue,
            fieldPath: fieldPath,
            mapping: mapping,
            baseQuality: baseQuality,
            timestamp: timestamp);
        }
        else
        {

          _logger.LogTrace("{Component} Reached intermediate path '{FieldPath}' but did not recurse or buffer. Value Type: {ValueType}, Skipped: {SkipRecursion}",
            Component, fieldPath, propertyValue.GetType().Name, skipRecursion);
        }
      }
      catch (Exception e)
      {
        _logger.LogError(
          e,
          "{Component} Failed processing property '{Property}' at path '{FieldPath}' within complex item '{OriginalNode}': {ErrorMessage}",
          Component, property.Name, fieldPath, mapping.OriginalNodeDisplayName, e.Message);
      }
    }

    /// <summary>
    /// Iterate through the properties of a complex type and process individual
    /// ones tagged for output.
    /// </summary>
    private void ExtractAndBufferFlattenedValues(
      object currentObject,
      string currentPathPrefix,
      ComplexItemFieldMapping mapping,
      StatusCode baseQuality,
      DateTime timestamp)
    {
      if (currentObject == null)
      {
        return;
      }

      PropertyInfo[] properties = currentObject.GetType().GetProperties();

      foreach (PropertyInfo property in properties)
      {
        ProcessPropertyRecursively(
          property: property,
          currentObject: currentObject,
          currentPathPrefix: currentPathPrefix,
          mapping: mapping,
          baseQuality: baseQuality,
          timestamp: timestamp);
      }
    }

    #region Event handling

    /// <summary>
    /// A bad status raises Disconnected, marks the plugin as reconnecting, reports it unreachable
    /// and starts the reconnect handler with a 1000 ms period. The next keep-alive request is then
    /// cancelled. If any step throws, the reconnect flag is cleared, so probes can start a fresh
    /// connection.
    /// </summary>
    private void KeepAlive(ISession session, KeepAliveEventArgs e)
    {
      if (!_session.Equals(session))
      {
        // Stale deliveries from sessions this plugin has discarded.
        _logger.LogWarning("{Component} keep alive event from a discarded session", Component);
        return;
      }

      if (e.Status != null)
      {
        _logger.LogDebug("{Component} keep alive status: {KeepAlive}", Component, e.Status);
      }

      try
      {
        // start reconnect sequence on communication errors
        if (ServiceResult.IsBad(e.Status))
        {
          _logger.LogWarning("{Component} keep alive status: {KeepAlive}", Component, e.Status);

          Disconnected?.Invoke(this, new EventArgs());

          _reconnecting = true;

          _connectionState.Report(PluginConnectionResult.Unreachable($"Lost the OPC UA session to {_settings.Url}: {e.Status}."));

          // ReconnectComplete runs when the handler finishes, whether it restored the old session
          // or created a new one.
          SessionReconnectHandler.ReconnectState state = _reconnectHandler.BeginReconnect(_session, 1000, ReconnectComplete);

          _logger.LogDebug("{Component} keep alive status: {KeepAlive}, reconnect status: {Reconnect}", Component, e.Status, state);

          // cancel sending a new keep alive request, because reconnect is triggered.
          e.CancelKeepAlive = true;
        }
      }
      catch (Exception ex)
      {
        _reconnecting = false;

        _logger.LogCritical(ex, "{Component} failed to process keep alive: {Exception}", Component, ex.Message);
      }
    }

    /// <summary>
    /// Called when the reconnect handler fires <c>ReconnectComplete</c>.
    /// </summary>
    /// <param name="sender">The <c>SessionReconnectHandler</c> that fired the event.</param>
    /// <param name="e">Event args (unused).</param>
    private void ReconnectComplete(object sender, EventArgs e)
    {
      if (!ReferenceEquals(sender, _reconnectHandler))
      {
        return;
      }

      _reconnectSemaphor.Wait();

      if (_reconnectHandler.Session != null)
      {
        if (_session != _reconnectHandler.Session)
        {
          var previous = _session;
          _session = _reconnectHandler.Session;
          _complexTypeSystem = new ComplexTypeSystem(_session);
          previous?.Dispose();

          _logger.LogInformation("{Component} connected to a new session, Id: {SessionId}", Component, _reconnectHandler.Session.SessionId);
        }
        else
        {
          _logger.LogInformation("{Component} reconnected to existing session, Id: {SessionId}", Component, _reconnectHandler.Session.SessionId);
        }
      }
      else
      {
        _logger.LogInformation("{Component} connection recovered", Component);
      }

      _reconnecting = false;

      _connectionState.Report(PluginConnectionResult.Connected);

      // Clear cached metadata on reconnect
      _structureCache.Clear();
      _decodedTypeCache.Clear();
      _enumCache.Clear();
      _dataTypeNodeCache.Clear();

      _reconnectSemaphor.Release();

      RequestBrowseCycle();
    }

    /// <summary>
    /// Flattens an OPC ServiceResult chain into one actionable string.
    /// BrowseNext often surfaces on Browse failures (SymbolicId / AdditionalInfo)
    /// </summary>
    internal static string DescribeServiceResult(Exception ex)
    {
      if (ex is not ServiceResultException sre)
      {
        return string.Empty;
      }

      var parts = new List<string>();

      for (var r = sre.Result; r != null; r = r.InnerResult)
      {
        string sym = string.IsNullOrEmpty(r.SymbolicId) ? r.StatusCode.ToString() : r.SymbolicId;

        if (!string.IsNullOrWhiteSpace(r.AdditionalInfo))
        {
          sym += " (" + r.AdditionalInfo.Trim() + ")";
        }

        parts.Add(sym);
      }

      return parts.Count > 0 ? "[" + string.Join(" <- ", parts) + "]" : string.Empty;
    }

    // OPC UA status codes mapped to OPC DA quality bytes.
    private static readonly Dictionary<uint, byte> QualityMapping = new Dictionary<uint, byte>()
    {
      {StatusCodes.Good, 192},
      {StatusCodes.GoodLocalOverride, 216},
      {StatusCodes.Uncertain, 64},
      {StatusCodes.UncertainSubNormal, 88},
      {StatusCodes.UncertainSensorNotAccurate, 80},
      {StatusCodes.UncertainEngineeringUnitsExceeded, 84},
      {StatusCodes.UncertainLastUsableValue, 68},
      {StatusCodes.Bad, 0},
      {StatusCodes.BadConfigurationError, 4},
      {StatusCodes.BadNotConnected, 8},
      {StatusCodes.BadNoCommunication, 24},
      {StatusCodes.BadOutOfService, 28},
      {StatusCodes.BadDeviceFailure, 12},
      {StatusCodes.BadSensorFailure, 16},
      {StatusCodes.BadWaitingForInitialData, 32}
    };

    /// <summary>
    /// Looks up CodeBits, which drops the informational low bits, so a listed code with extra flags
    /// still maps. Unlisted codes fall back by severity: bad gives 0, uncertain gives 64, and
    /// everything else gives 192.
    /// </summary>
    private static byte Quality(StatusCode code)
    {
      if (QualityMapping.TryGetValue(code.CodeBits, out byte bits))
      {
        return bits;
      }

      if (Opc.Ua.StatusCode.IsBad(code))
      {
        return 0;
      }

      if (Opc.Ua.StatusCode.IsUncertain(code))
      {
        return 64;
      }

      return 192;
    }

    #endregion

    #region Common methods

    /// <summary>
    /// Keeps one node per dotted name within a subscription. Two different nodes with the same
    /// display-name path keep only the first one recorded, and which one that is depends on the
    /// order in which the parallel browse tasks finish.
    /// </summary>
    private void AddMatchedNode(int index, NodeInfo nodeInfo)
    {
      lock (_matchedNodesLock)
      {
        if (!_matchedNodes.TryGetValue(index, out List<NodeInfo> nodeList))
        {
          nodeList = new List<NodeInfo> { };
          _matchedNodes[index] = nodeList;
        }

        // Nodes are kept distinct by name.
        if (!nodeList.Any(n => n.Name == nodeInfo.Name))
        {
          nodeList.Add(nodeInfo);
        }
      }
    }

    /// <summary>
    /// A single read of the NodeClass attribute. The boxed integer unboxes straight to the enum,
    /// and a failed status or an empty value gives null. Exceptions from Read propagate to the
    /// caller.
    /// </summary>
    private static NodeClass? GetNodeClass(ISession session, NodeId nodeId)
    {
      var nodesToRead = new ReadValueIdCollection
      {
        new ReadValueId
        {
          NodeId = nodeId,
          AttributeId = Attributes.NodeClass,
        },
      };

      session.Read(
        requestHeader: null,
        maxAge: 0,
        timestampsToReturn: TimestampsToReturn.Neither,
        nodesToRead: nodesToRead,
        out var dataValues,
        out var diagnosticInfos);

      if (dataValues.Count > 0 && StatusCode.IsGood(dataValues[0].StatusCode) && dataValues[0].Value != null)
      {
        return (NodeClass)dataValues[0].Value;
      }

      return null;
    }

    /// <summary>
    /// Must run before the session is used for browsing. It wires keep-alive, which defaults to 10
    /// seconds. It keeps subscriptions on the server at close and transfers them on reconnect. It
    /// creates a reconnect handler with a 15 second default maximum. It then loads the server's
    /// structure types and registers them in the process-wide encodeable factory, so
    /// ExtensionObject bodies arrive decoded as those types.
    /// </summary>
    private async Task InitializeSessionAsync(ISession session, CancellationToken cancellationToken)
    {
      session.KeepAliveInterval = _settings.KeepAlivePeriod ??
        10 * 1000;

      session.KeepAlive += KeepAlive;
      session.DeleteSubscriptionsOnClose = false;
      session.TransferSubscriptionsOnReconnect = true;

      // set up reconnect handler.
      _reconnectHandler = new SessionReconnectHandler(
        reconnectAbort: true,
        maxReconnectPeriod: _settings.ReconnectPeriodMaximum ?? (15 * 1000));

      // load complex type system
      _complexTypeSystem = new ComplexTypeSystem(session);

      await _complexTypeSystem.Load(false, false, cancellationToken);

      EncodeableFactory.GlobalFactory.AddEncodeableTypes(
        _complexTypeSystem.GetDefinedTypes().ToList());
    }

    /// <summary>
    /// Starts at the Objects folder, so a base path is always relative to that folder.
    /// </summary>
    private Opc.Ua.NodeId FindBaseNode(Browser browser, List<string> segments)
    {
      // ------------------------------------------------------------------------
      // Greedy navigation: build node path from root, browsing at each level,
      // matching multi-segment names against the full ObjectsFolder.
      // ------------------------------------------------------------------------
      return NavigateGreedy(browser, ObjectIds.ObjectsFolder, segments, 0);
    }

    /// <summary>
    /// Display names can contain dots, so at each level it tries to match 1, 2, 3 and more segments
    /// joined by dots, backtracking when a deeper level fails. Example: segments Plant, Line, 1,
    /// Temp match "Plant", then "Line.1" after "Line" finds nothing, then "Temp". Matching compares
    /// the exact, case-sensitive text, and every level and every retry browses the server again.
    /// </summary>
    private Opc.Ua.NodeId NavigateGreedy(Browser browser, Opc.Ua.NodeId current, List<string> segments, int index)
    {
      if (index == segments.Count)
      {
        return current; // Successfully matched all target path segments exactly
      }

      ReferenceDescriptionCollection children;

      try
      {
        children = browser.Browse(current);
      }
      catch (Exception e)
      {
        _logger.LogWarning(e, "{Component} browse failed navigating base path at segment ‘{Segment}’: {Exception} {Detail}", Component, segments[index], e.Message, DescribeServiceResult(e));

        return null; // Dead end - browse failed
      }

      // Try matching 1, 2, 3 ... N segments as a multi-token display name at this level
      for (int take = 1; take + index <= segments.Count; take++)
      {
        string candidate = string.Join(".", segments.GetRange(index, take));

        var match = children.FirstOrDefault(c => c.DisplayName?.Text == candidate);

        if (match != null)
        {
          // Found a child matching this candidate name! Recurse deeper.
          var result = NavigateGreedy(browser, (Opc.Ua.NodeId)match.NodeId, segments, index + take);

          if (result != null)
          {
            return result; // Subpath resolution succeeded downstream!
          }

          // If recursion returned null, this grouping was a false positive or blocked. 
          // Continue the loop, longer tokens might still match at this level.
        }
      }

      return null; // No children segments matched at this tree level
    }

    /// <summary>
    /// Reads the BrowseName of a data type node. Any failure is logged and gives "(UnknownType)"
    /// instead of an exception.
    /// </summary>
    private string GetOpcDataTypeNameForNode(Opc.Ua.NodeId dataTypeId)
    {
      try
      {
        var browseValueIdCollection = new ReadValueIdCollection
        {
          new()
          {
            NodeId = dataTypeId,
            AttributeId = Opc.Ua.Attributes.BrowseName,
          },
        };

        _session.Read(
          requestHeader: null,
          maxAge: 0,
          timestampsToReturn: TimestampsToReturn.Neither,
          nodesToRead: browseValueIdCollection,
          out var dataValues,
          out var diagnosticInfos);

        if (dataValues != null && dataValues.Count > 0 && StatusCode.IsGood(dataValues[0].StatusCode))
        {
          if (dataValues[0].Value is QualifiedName qn)
          {
            return qn.Name ?? "(UnnamedType)";
          }
        }

        if (dataValues != null && dataValues.Count > 0)
        {
          _logger.LogWarning("{Component} Failed to read BrowseName for DataType {DataTypeId}: {StatusCode}",
            Component, dataTypeId, dataValues[0].StatusCode);
        }
        else
        {
          _logger.LogWarning("{Component} Read operation returned no results for BrowseName of DataType {DataTypeId}",
            Component, dataTypeId);
        }
      }
      catch (Exception e)
      {
        _logger.LogWarning(e, "{Component} Exception reading BrowseName for DataType {DataTypeId}: {ErrorMessage}",
          Component, dataTypeId, e.Message);
      }

      return "(UnknownType)";
    }

    /// <summary>
    /// Drops everything up to the last colon unless isSimpleName is set, then maps the name without
    /// regard to case. Example: "0:Double" gives "System.Double" and "Float" gives "System.Single".
    /// Unknown names, empty input and "(UnknownType)" all give "System.Object", and a trailing
    /// colon keeps the whole string.
    /// </summary>
    private static string ConvertDataTypeName(string opcUaTypeName, bool isSimpleName = false)
    {
      if (string.IsNullOrEmpty(opcUaTypeName))
      {
        return "System.Object";
      }

      // extract the simple type name
      int separator = opcUaTypeName.LastIndexOf(':');
      string simpleType = isSimpleName || separator < 0 || separator >= opcUaTypeName.Length - 1
        ? opcUaTypeName
        : opcUaTypeName[(separator + 1)..];

      // map opc-ua Types to .NET types
      var typeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        {"Boolean", "System.Boolean"},
        {"SByte", "System.SByte"},
        {"Byte", "System.Byte"},
        {"Int16", "System.Int16"},
        {"UInt16", "System.UInt16"},
        {"Int32", "System.Int32"},
        {"UInt32", "System.UInt32"},
        {"Int64", "System.Int64"},
        {"UInt64", "System.UInt64"},
        {"Float", "System.Single"},
        {"Double", "System.Double"},
        {"String", "System.String"},
        {"DateTime", "System.DateTime"},
        {"Guid", "System.Guid"},
        {"ByteString", "System.Byte[]"},
        {"XmlElement", "System.Xml.XmlElement"}
      };

      if (!typeMap.TryGetValue(simpleType, out string value))
      {
        return "System.Object";
      }

      return value;
    }

    /// <summary>
    /// Creates the OPC UA client <see cref="ApplicationConfiguration"/> using store paths resolved
    /// from the given values and the (already cross-platform resolved) certificates directory.
    /// Pure function for testability. Optional security paths resolve:
    /// settings non-empty → value; empty + Windows → 'LocalApplicationData\{subject}' default;
    /// empty + non-Windows → collector certificates directory default. Explicit values pass through unchanged.
    /// </summary>
    internal static ApplicationConfiguration CreateApplicationConfiguration(Settings settings, string certificatesPath)
    {
      // Uses the current operating system. The three-argument overload lets the platform be chosen
      // explicitly.
      return CreateApplicationConfiguration(settings, certificatesPath, OperatingSystem.IsWindows());
    }

    /// <summary>
    /// Only a null setting falls back to the store defaults for the platform, and any other value
    /// is used exactly as given. Unset transport quotas default to 15000 ms for operations, 2 *
    /// 1024 * 1024 = 2097152 bytes per message and 65535 array elements. Untrusted server
    /// certificates are rejected unless AutoAcceptUntrusted is true.
    /// </summary>
    internal static ApplicationConfiguration CreateApplicationConfiguration(Settings settings, string certificatesPath, bool isWindows)
    {
      var paths = OpcUaCertificateStores.Defaults(certificatesPath, isWindows);
      string subject = settings.ApplicationSubjectName ?? "CN=Selravo Historian OPCUA plugin, DC=selravo, DC=example";
      string own = settings.ApplicationStorePath ?? paths.Own;
      string issuer = settings.TrustedIssuerStorePath ?? paths.Issuer;
      string trusted = settings.TrustedPeerStorePath ?? paths.Trusted;
      string rejected = settings.RejectedStorePath ?? paths.Rejected;

      return new ApplicationConfiguration
      {
        ApplicationName = "Selravo Historian OPCUA plugin",
        ApplicationUri = "urn:selravo.example:historian.collector",
        ApplicationType = ApplicationType.Client,
        SecurityConfiguration = new SecurityConfiguration
        {
          ApplicationCertificate = new CertificateIdentifier
          {
            StoreType = StoreType_Directory,
            StorePath = own,
            SubjectName = subject
          },
          TrustedIssuerCertificates = new CertificateTrustList
          {
            StoreType = StoreType_Directory,
            StorePath = issuer
          },
          TrustedPeerCertificates = new CertificateTrustList
          {
            StoreType = StoreType_Directory,
            StorePath = trusted
          },
          RejectedCertificateStore = new CertificateTrustList
          {
            StoreType = StoreType_Directory,
            StorePath = rejected
          },
          AddAppCertToTrustedStore = true,
          RejectSHA1SignedCertificates = true,
          MinimumCertificateKeySize = 2048
        },
        TransportConfigurations = new TransportConfigurationCollection(),
        TransportQuotas = new TransportQuotas
        {
          OperationTimeout = settings.OperationTimeout ??
            15 * 1000,
          MaxMessageSize = settings.MaxMessageSize ??
            2 * 1024 * 1024,
          MaxArrayLength = settings.MaxArrayLength ??
            65535,
        },
        ClientConfiguration = new ClientConfiguration
        {
          DefaultSessionTimeout = 60 * 1000
        },
        TraceConfiguration = new TraceConfiguration(),
        CertificateValidator = new CertificateValidator
        {
          AutoAcceptUntrustedCertificates = settings.AutoAcceptUntrusted ??
            false
        }
      };
    }

    /// <summary>
    /// Resolves the OPC UA security policy URI from settings (defaults to None).
    /// </summary>
    internal static string ResolveSecurityPolicy(Settings settings)
    {
      if (string.IsNullOrWhiteSpace(settings.SecurityPolicy))
      {
        return SecurityPolicies.None;
      }

      // Both the option values (with underscores) and the plain names are accepted; an unknown
      // name fails rather than falling back to None.
      return settings.SecurityPolicy switch
      {
        "Basic256" => SecurityPolicies.Basic256,
#pragma warning disable CS0618
        "Basic128Rsa15" => SecurityPolicies.Basic128Rsa15,
#pragma warning restore CS0618
        "Basic256Sha256" => SecurityPolicies.Basic256Sha256,
        "Aes128Sha256RsaOaep" or "Aes128_Sha256_RsaOaep" => SecurityPolicies.Aes128_Sha256_RsaOaep,
        "Aes256Sha256RsaPss" or "Aes256_Sha256_RsaPss" => SecurityPolicies.Aes256_Sha256_RsaPss,
        "None" => SecurityPolicies.None,
        _ => throw new ArgumentException($"Unknown security policy '{settings.SecurityPolicy}'.")
      };
    }

    /// <summary>
    /// Resolves the OPC UA message security mode from settings (defaults to None).
    /// A security mode of None when the securityPolicy is not None is NOT permitted by OPC (Part 4, 6.1
    /// The SecurityMode cannot be set to NONE if the
    /// SecurityPolicy is not NONE.).
    /// The server rejects such a combination with BadEncryptionRequired.
    /// The mode is forced to None when the policy is None to avoid a policy/mode mismatch.
    /// </summary>
    internal static MessageSecurityMode ResolveSecurityMode(Settings settings, string securityPolicy)
    {
      if (string.IsNullOrWhiteSpace(settings.SecurityMode)
          || securityPolicy == SecurityPolicies.None)
      {
        return MessageSecurityMode.None;
      }

      return settings.SecurityMode switch
      {
        "Sign" => MessageSecurityMode.Sign,
        "SignAndEncrypt" => MessageSecurityMode.SignAndEncrypt,
        _ => MessageSecurityMode.None
      };
    }

    /// <summary>
    /// Resolves the endpoint matching the requested security policy/mode and attaches the endpoint
    /// configuration derived from the application configuration.
    /// </summary>
    internal static ConfiguredEndpoint CreateConfiguredEndpoint(
      ApplicationInstance instance,
      ApplicationConfiguration configuration,
      string url,
      string securityPolicy,
      MessageSecurityMode securityMode)
    {
      var endpointDescription = CoreClientUtils.SelectEndpoint(
        applicationConfiguration: configuration,
        discoveryUrl: url,
        useSecurity: securityPolicy != SecurityPolicies.None);

      endpointDescription.SecurityPolicyUri = securityPolicy;
      endpointDescription.SecurityMode = securityMode;

      var endpointConfiguration = EndpointConfiguration.Create(configuration);

      return new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration);
    }

    /// <summary>
    /// Pairs tag name parts with definition parts by position, skips "_" entries and stops at the
    /// shorter of the two. Example: "Site.Line1.Motor.Speed" with "site._.asset" gives {site: Site,
    /// asset: Motor}. Keys ignore case, and a repeated definition name keeps its last value.
    /// </summary>
    private static Dictionary<string, string> BuildTopicSegmentDictionary(
      string topic,
      string topicDefinition)
    {
      var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      if (string.IsNullOrWhiteSpace(topic) || string.IsNullOrWhiteSpace(topicDefinition))
      {
        return map;
      }

      string[] values = topic.Split('.');

      string[] definitions = topicDefinition.Split('.');

      for (int i = 0; i < definitions.Length && i < values.Length; i++)
      {
        if (definitions[i] == "_")
        {
          continue;
        }

        map[definitions[i]] = values[i];
      }

      return map;
    }

    /// <summary>
    /// A null subscription gives an empty field set and no subscription description for the
    /// placeholder replacement.
    /// </summary>
    private static Dictionary<string, string> ReplaceMetadataPlaceholders(
      Settings.Subscription subscription,
      Dictionary<string, string> topicSegments,
      JsonElement? json = null)
    {
      return MetadataPlaceholders.Replace(
        fields: subscription?.Fields ?? new Dictionary<string, string>(),
        topicSegments: topicSegments,
        json: json,
        subscription: subscription == null ? null : DescribeSubscription(subscription));
    }

    /// <summary>
    /// Formats the topics as "[a, b]", and as "[]" when there are none. This text identifies the
    /// subscription in placeholder validation and replacement.
    /// </summary>
    internal static string DescribeSubscription(Settings.Subscription subscription)
    {
      const string prefix = "[";

      const string separator = ", ";

      const string suffix = "]";

      string topics = subscription.Topics is null
        ? string.Empty
        : string.Join(
          separator: separator,
          values: subscription.Topics);

      return prefix + topics + suffix;
    }
    /// <summary>
    /// The first publication of a tag name, compared without case, wins. The one exception is a
    /// later tag with a non-empty UOM, which replaces an earlier one whose UOM was missing or
    /// empty. The event is raised only when something is new or upgraded. Published names are never
    /// cleared, so resubscribing after a new session announces no tag twice.
    /// </summary>
    private void PublishTagsSafely(
      IEnumerable<Tag> candidateTags)
    {
      var newTags = new List<Tag>();

      foreach (var candidateTag in candidateTags)
      {
        if (!_publishedTags.TryGetValue(
              candidateTag.Name,
              out var existingTag))
        {
          _publishedTags[candidateTag.Name] = candidateTag;
          newTags.Add(candidateTag);

          continue;
        }

        // Upgrade only when
        // previous metadata was missing.
        if ((existingTag.UOM == null ||
             existingTag.UOM.Count == 0)
            && candidateTag.UOM is { Count: > 0 })
        {
          _publishedTags[candidateTag.Name] = candidateTag;
          newTags.Add(candidateTag);
        }
      }

      if (newTags.Count > 0)
      {
        TagsBuffered?.Invoke(
          sender: this,
          e: new TagsCreatedEventArgs(tags: newTags));
      }
    }

    /// <summary>
    /// Name is the dotted path of display names. It serves both as the key for removing duplicates
    /// and as the starting point of the tag name.
    /// </summary>
    private sealed class NodeInfo
    {
      internal List<string> Segments { get; init; } = new List<string>();
      internal string Name => string.Join(".", Segments);
      internal ExpandedNodeId NodeId { get; set; }
    }

    /// <summary>
    /// One entry per monitored node, written by AddNodeToCache with either the built-in type code
    /// for a simple node or the field map for a structured one.
    /// </summary>
    private sealed record CachedNodeInfo
        {
          public required string NodeIdString { get; init; }
          public required string BaseTagName { get; init; }
          public bool IsComplex { get; init; }
          public string DataTypeIdString { get; init; }
          public int? BuiltInTypeCode { get; init; } // Store BuiltInType enum code for simple nodes
          public Dictionary<string, string> FieldPathMap { get; init; } // Store FieldPathMap for complex nodes
        }
    /// <summary>
    /// Built once per structured node when it is subscribed, and read on every notification for
    /// that node's client handle.
    /// </summary>
    private sealed class ComplexItemFieldMapping
    {
      internal required string OriginalNodeDisplayName { get; init; }
      /// <summary>
      /// Keys are relative field paths such as "Status.Speed", compared case-sensitively, which
      /// matches the ordinal prefix test in DeterminePathRelevance. Values are the full flattened
      /// tag names.
      /// </summary>
      internal Dictionary<string, string> FieldPathToTagNameMap { get; } = new();
      internal required NodeId DataTypeId { get; init; } // Store the DataTypeId for potential lookups
      internal Type DecodedType { get; set; }
    }

    #endregion
  }
}
