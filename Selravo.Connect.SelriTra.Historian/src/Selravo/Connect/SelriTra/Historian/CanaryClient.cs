using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using Canary.Utility.ProtobufSharedTypes;
using Canary.Views.Grpc.Api;
using Canary.Views.Grpc.Common;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// Native-gRPC client for a Canary historian, built on
/// <see cref="CanaryViewsApiService.CanaryViewsApiServiceClient"/>:
/// <list type="bullet">
///   <item><see cref="GetVersionAsync"/> — <c>GetWebServiceVersion</c>.</item>
///   <item><see cref="BrowseNodesAsync"/> + <see cref="BrowseTagsAsync"/> — <c>Browse</c> / <c>BrowseTags</c> for the
///         schema scan, enriched with description/unit/data type via <c>GetTagInfo</c>.</item>
///   <item><see cref="GetRawDataAsync"/> — <c>GetRawData</c> with continuation-point paging and a NoLicense →
///         fresh-cci retry-once path.</item>
///   <item><see cref="SubscribeLiveAsync"/> — <c>SubscribeToLiveData</c> server-streaming live subscription.</item>
/// </list>
/// The session id (cci) is acquired once via <c>GetClientConnectionId</c> and carried into every request. Every call
/// sends an <c>authorization</c> bearer header (the configured identity token, else the anonymous GUID). A keepalive
/// timer (every 30 s) and the release on <see cref="DisposeAsync"/> keep the session slot from going stale.
/// </summary>
internal sealed class CanaryClient : ICanaryClient, IAsyncDisposable
{
    internal const string AnonymousToken = "11111111-2222-3333-4444-555555555555";
    private const string AuthHeaderKey = "authorization";
    private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(30);

    // Per-call deadline for the unary control-plane RPCs (GetClientConnectionId / keepalive / release), so a host that
    // accepts the connection but never responds can't hang those calls forever.
    private static readonly TimeSpan CciCallDeadline = TimeSpan.FromSeconds(10);

    // Bounds DisposeAsync's wait for an in-flight keepalive and for the final release: a bit past CciCallDeadline.
    private static readonly TimeSpan DisposeReleaseTimeout = TimeSpan.FromSeconds(CciCallDeadline.TotalSeconds + 5);

    // Default per-call deadline for the data-path RPCs (GetRawData, BrowseTags, Browse, GetTagInfo, GetWebServiceVersion);
    // overridden by CanaryOptions.DataCallTimeout when that is positive.
    private static readonly TimeSpan DefaultDataCallDeadline = TimeSpan.FromMinutes(2);

    // Capped reconnect backoff for the live stream.
    private static readonly TimeSpan[] LiveReconnectBackoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
    ];

    /// <summary>
    /// Max consecutive reconnect attempts before <see cref="SubscribeLiveAsync"/> throws and gives the stream up, rather
    /// than reconnecting forever, so the caller can re-route the subscription.
    /// </summary>
    private const int MaxLiveReconnectAttempts = 5;

    // Page caps for the paging loops (GetRawData continuation_point / BrowseTags search_context), bounding them against
    // a continuation that keeps returning new tokens.
    private const int MaxBrowsePages = 10_000;
    private const int MaxRawDataPages = 10_000;

    // A live connection that stayed established at least this long counts as forward progress and clears the failure counter.
    private static readonly TimeSpan HealthyEstablishedThreshold = TimeSpan.FromSeconds(30);

    // "cci" is the Client-Connection-Id the GetClientConnectionId RPC returns; it is carried into GetRawData, the live
    // subscription, the keepalive and the release.
    private readonly GrpcChannel _channel;
    private readonly CanaryViewsApiService.CanaryViewsApiServiceClient _client;
    private readonly Metadata _headers;
    private readonly ILogger _log;
    private readonly string _clientName;
    private readonly SemaphoreSlim _cciLock = new(1, 1);

    // Guards _cci, _keepaliveTimer, _keepaliveInFlight and _disposed: the keepalive timer callback reads them on a
    // ThreadPool thread while ResetCci / DisposeAsync change them.
    private readonly object _cciStateLock = new();

    private int? _cci;
    private Timer? _keepaliveTimer;
    private Task? _keepaliveInFlight;
    private bool _disposed;

    /// <summary>
    /// The test seams are set at construction. The production constructor overwrites only
    /// DataCallDeadlineForTest.
    /// </summary>
    internal Func<int, TimeSpan> ReconnectDelayForTest { get; set; } = LiveReconnectDelay;
    internal TimeSpan HealthyEstablishedThresholdForTest { get; set; } = HealthyEstablishedThreshold;

    // How long DisposeAsync waits for an in-flight keepalive / the final release RPC before abandoning it.
    internal TimeSpan DisposeReleaseTimeoutForTest { get; set; } = DisposeReleaseTimeout;

    // Per-call deadline for the data path.
    internal TimeSpan DataCallDeadlineForTest { get; set; } = DefaultDataCallDeadline;

    /// <summary>Builds the client: opens a <see cref="GrpcChannel"/> against <paramref name="options"/>' host:port/TLS and
    /// prepares the authorization header. The session itself is acquired lazily on first need.</summary>
    public CanaryClient(CanaryOptions options, ILoggerFactory loggerFactory)
    {
        _log = loggerFactory.CreateLogger("Selravo.Connect.SelriTra.Historian.Client");
        _clientName = options.ClientName;

        var scheme = options.UseTls ? "https" : "http";
        var address = $"{scheme}://{options.Host}:{options.Port}";

        _channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
        {
            LoggerFactory = loggerFactory,
            HttpHandler = new SocketsHttpHandler
            {
                // HTTP/2 keepalive pings keep the connection warm across idle periods.
                KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
                EnableMultipleHttp2Connections = true,
            },
        });

        _client = new CanaryViewsApiService.CanaryViewsApiServiceClient(_channel);

        // The identity token rides the authorization header on every call; anonymous mode sends the documented
        // anonymous GUID instead.
        var token = options.Auth is { Enabled: true, IdentityToken.Length: > 0 } auth
            ? auth.IdentityToken!
            : AnonymousToken;

        _headers = new Metadata { { AuthHeaderKey, "Bearer " + token } };

        // This runs after the defaults are set and overwrites the test seam. A zero or negative
        // option falls back to the 2-minute default.
        DataCallDeadlineForTest = options.DataCallTimeout > TimeSpan.Zero
            ? options.DataCallTimeout
            : DefaultDataCallDeadline;
    }

    /// <summary>Test-only seam: builds the client around an injected <see cref="CanaryViewsApiService.CanaryViewsApiServiceClient"/>
    /// and logger so the RPC-error / status-mapping paths can be unit-tested without a live historian. Skips channel
    /// construction.</summary>
    internal CanaryClient(CanaryViewsApiService.CanaryViewsApiServiceClient stubClient, string clientName, ILogger log)
    {
        _client = stubClient;
        _clientName = clientName;
        _log = log;

        var headers = new Metadata();
        headers.Add(AuthHeaderKey, "Bearer " + AnonymousToken);
        _headers = headers;

        // _channel stays null here; DisposeAsync only disposes it when present.
    }

    /// <inheritdoc />
    public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
    {
        var reply = await _client.GetWebServiceVersionAsync(
            new Empty(), DataCall(cancellationToken)).ConfigureAwait(false);

        if (HasBadStatus(reply.Status, out var error))
            throw new InvalidOperationException("Canary GetWebServiceVersion failed: " + error);

        return reply.Version;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> BrowseNodesAsync(string nodePath, CancellationToken cancellationToken)
    {
        var request = new BrowseRequest
        {
            NodeIdPath = nodePath ?? string.Empty,
            ForceReload = false,
        };

        var reply = await _client.BrowseAsync(request, DataCall(cancellationToken)).ConfigureAwait(false);

        if (HasBadStatus(reply.Status, out var error))
            throw new InvalidOperationException("Canary Browse failed: " + error);

        if (reply.Node is null || reply.Node.Children is not { Count: > 0 })
            return Array.Empty<string>();

        var names = new List<string>(reply.Node.Children.Count);
        foreach (var child in reply.Node.Children)
            names.Add(child.IdPath);

        return names;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CanaryTag>> BrowseTagsAsync(
        string nodePath, bool includeSubNodes, CancellationToken cancellationToken)
    {
        var tagNames = new List<string>();
        var searchContext = string.Empty;
        string? previousContext = null;
        var page = 0;

        while (true)
        {
            var request = new BrowseTagsRequest
            {
                NodeIdBrowse = nodePath ?? string.Empty,
                SearchContext = searchContext,
                MaxCount = 0,
                IncludeSubNodes = includeSubNodes,
                IncludeProperties = true,
            };

            var reply = await _client.BrowseTagsAsync(request, DataCall(cancellationToken)).ConfigureAwait(false);

            if (HasBadStatus(reply.Status, out var error))
                throw new InvalidOperationException("Canary BrowseTags failed: " + error);

            if (reply.TagNames is not null)
                tagNames.AddRange(reply.TagNames);

            // Canary hands back an opaque continuation token in search_context; feed it back as the next page's
            // search_context until more_data_available clears. Never follow an empty or repeated token.
            page++;
            var (continuePaging, stopReason) = ShouldContinuePaging(
                reply.MoreDataAvailable, reply.SearchContext, searchContext, previousContext, page, MaxBrowsePages);
            if (!continuePaging)
            {
                if (stopReason == PagingStopReason.NoProgress)
                {
                    _log.LogWarning(
                        "Canary BrowseTags for '{NodePath}' returned a repeated search_context; stopping paging to avoid an infinite loop.",
                        nodePath);
                }
                else if (stopReason == PagingStopReason.PageCap)
                {
                    _log.LogWarning(
                        "Canary BrowseTags for '{NodePath}' hit the {MaxPages}-page cap; stopping paging (result may be truncated).",
                        nodePath, MaxBrowsePages);
                }

                break;
            }

            // Because previousContext equals the context about to be sent, the next call compares
            // the returned token with the current and previous sent contexts. That covers the
            // token two pages back.
            previousContext = reply.SearchContext;
            searchContext = reply.SearchContext;
        }

        // Names that already carry TAB-separated "name<TAB>description<TAB>units" metadata are split in place; bare
        // names are enriched through GetTagInfo.
        var delimited = PartitionRawTagNames(tagNames);
        var delimitedTags = delimited.Delimited;
        var rawNames = delimited.Raw;

        // When every name came with TAB metadata, GetTagInfo is never called.
        if (rawNames.Count == 0)
            return delimitedTags;

        var enriched = await GetTagInfoAsync(rawNames, cancellationToken).ConfigureAwait(false);

        // Both paths produce the same final shape, so callers don't need to know where the metadata came from.
        if (delimitedTags.Count == 0)
            return enriched;

        // Delimited rows come first, then the enriched rows. The original BrowseTags order is not
        // kept across the two groups.
        var merged = new List<CanaryTag>(delimitedTags.Count + enriched.Count);
        merged.AddRange(delimitedTags);
        merged.AddRange(enriched);

        return merged;
    }

    /// <summary>Why a paging loop stopped (or that it should continue), so the loops can log a distinct warning per case.</summary>
    internal enum PagingStopReason
    {
        /// <summary>Continue to the next page (token changed, cap not reached).</summary>
        Continue,
        /// <summary>No more data, or no token returned — the normal clean termination.</summary>
        Done,
        /// <summary>The returned token equals the one sent or the previous page's token, so following it would loop forever.</summary>
        NoProgress,
        /// <summary>The page cap was hit — stop rather than spin against a token that never terminates.</summary>
        PageCap,
    }

    /// <summary>True when another BrowseTags page should be requested; also reports why paging stopped
    /// (<see cref="PagingStopReason"/>). Continue only while Canary indicates more data AND returns a non-empty token that
    /// differs from both the token sent on this page and the token the previous page returned — the latter catches
    /// A -> B -> A churn. Hard-stops at <paramref name="maxPages"/>.</summary>
    internal static (bool Continue, PagingStopReason Reason) ShouldContinuePaging(
        bool moreDataAvailable,
        string returnedContext,
        string sentContext,
        string? previousReturnedContext,
        int page,
        int maxPages)
    {
        // With no more data, or with an empty token, paging stops as Done, even if
        // more_data_available was set.
        if (!moreDataAvailable || string.IsNullOrEmpty(returnedContext))
            return (false, PagingStopReason.Done);

        // In BrowseTags the first page sends an empty context. Any non-empty returned token
        // therefore passes this check on page 1.
        if (string.Equals(returnedContext, sentContext, StringComparison.Ordinal)
            || (previousReturnedContext is not null
                && string.Equals(returnedContext, previousReturnedContext, StringComparison.Ordinal)))
            return (false, PagingStopReason.NoProgress);

        // page is counted after the reply, so with maxPages 10,000 at most 10,000 requests are
        // made. For example, page 10,000 returning a fresh token still stops with PageCap.
        if (page >= maxPages)
            return (false, PagingStopReason.PageCap);

        return (true, PagingStopReason.Continue);
    }

    /// <summary>Pure partition of the raw <c>BrowseTags</c> name strings into already-structured rows (split on TAB into
    /// name / description / units) versus bare names that still need a <c>GetTagInfo</c> enrichment.</summary>
    internal static (List<CanaryTag> Delimited, List<string> Raw) PartitionRawTagNames(IReadOnlyList<string>? rawTagNames)
    {
        var delimitedTags = new List<CanaryTag>();
        var rawNames = new List<string>();

        if (rawTagNames is not { Count: > 0 })
            return (delimitedTags, rawNames);

        foreach (var entry in rawTagNames)
        {
            // Only entries that contain a TAB are split. A plain name never reaches the split
            // path, even if it is empty.
            if (entry.IndexOf('\t') >= 0)
            {
                // Fields after the third are ignored. For example, "T1\tFlow\tm3/h\tx" gives name
                // "T1", description "Flow", units "m3/h".
                var parts = entry.Split('\t', StringSplitOptions.None);
                var name = parts[0];
                var description = parts.Length > 1 ? parts[1] : string.Empty;
                var units = parts.Length > 2 ? parts[2] : string.Empty;

                delimitedTags.Add(new CanaryTag(name, description, units, DataType: null));
            }
            else
            {
                rawNames.Add(entry);
            }
        }

        return (delimitedTags, rawNames);
    }

    private async Task<IReadOnlyList<CanaryTag>> GetTagInfoAsync(IReadOnlyList<string> tagNames, CancellationToken cancellationToken)
    {
        var request = new GetTagInfoRequest { View = string.Empty };
        request.TagNames.AddRange(tagNames);

        GetTagInfoResponse reply;
        try
        {
            // Any failure of the enrichment call is downgraded to bare names, so the browse still
            // succeeds without descriptions or units.
            reply = await _client.GetTagInfoAsync(request, DataCall(cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary GetTagInfo failed; falling back to bare tag names with no metadata.");

            var fallback = new List<CanaryTag>(tagNames.Count);
            foreach (var name in tagNames)
                fallback.Add(new CanaryTag(name, string.Empty, string.Empty, DataType: null));

            return fallback;
        }

        if (HasBadStatus(reply.Status, out var error))
        {
            _log.LogWarning("Canary GetTagInfo returned an error status ({Error}); falling back to bare tag names.", error);

            var fallback = new List<CanaryTag>(tagNames.Count);
            foreach (var name in tagNames)
                fallback.Add(new CanaryTag(name, string.Empty, string.Empty, DataType: null));

            return fallback;
        }

        // Infos are keyed by TagItemId and matched against the requested names by exact ordinal
        // text. If an id repeats, the last info wins.
        var infosByTagItemId = new Dictionary<string, TagInfo>(StringComparer.Ordinal);
        if (reply.TagInfos is not null)
        {
            foreach (var info in reply.TagInfos)
                infosByTagItemId[info.TagItemId] = info;
        }

        var result = new List<CanaryTag>(tagNames.Count);
        foreach (var name in tagNames)
        {
            if (infosByTagItemId.TryGetValue(name, out var info))
            {
                var description = FindProp(info, "Description");
                // Units are looked up by three property names in order. The first one present
                // wins, even if its text is empty.
                var units = FindProp(info, "EngUnits") ?? FindProp(info, "Unit") ?? FindProp(info, "UOM");
                var dataType = FindDataType(info);

                result.Add(new CanaryTag(name, description ?? string.Empty, units ?? string.Empty, dataType));
            }
            else
            {
                result.Add(new CanaryTag(name, string.Empty, string.Empty, DataType: null));
            }
        }

        return result;
    }

    private static string? FindProp(TagInfo info, string propName)
    {
        if (info.TagProperties is null)
            return null;

        foreach (var prop in info.TagProperties)
        {
            if (string.Equals(prop.PropName, propName, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(prop.PropDescription) ? prop.PropValue : prop.PropDescription;
        }

        return null;
    }

    private static string? FindDataType(TagInfo info)
    {
        if (info.TagProperties is null)
            return null;

        foreach (var prop in info.TagProperties)
        {
            // The data type is taken from the first property that carries one, whichever property
            // that is.
            if (!string.IsNullOrEmpty(prop.DataType))
                return prop.DataType;
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CanaryTvq>> GetRawDataAsync(
        string tag, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        var (view, tagName) = SplitViewAndTag(tag);
        var cci = await EnsureCciAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return await GetRawDataCoreAsync(view, tagName, startUtc, endUtc, cci, cancellationToken).ConfigureAwait(false);
        }
        catch (CanaryNoLicenseException)
        {
            // The cci expired (or the historian recycled its session pool): drop the cached cci, mint a new one, and
            // retry once before surfacing to the caller.
            _log.LogWarning("Canary GetRawData returned NoLicense for tag '{Tag}'; resetting client-connection-id and retrying once.", tag);

            // Only one retry. A second NoLicense from the fresh cci reaches the caller as
            // CanaryNoLicenseException.
            ResetCci();
            var freshCci = await EnsureCciAsync(cancellationToken).ConfigureAwait(false);

            return await GetRawDataCoreAsync(view, tagName, startUtc, endUtc, freshCci, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<IReadOnlyList<CanaryTvq>> GetRawDataCoreAsync(
        string view, string tagName, DateTime startUtc, DateTime endUtc, int cci, CancellationToken cancellationToken)
    {
        var result = new List<CanaryTvq>();

        var continuationPoint = ByteString.Empty;
        string? previousContinuationToken = null;
        var page = 0;

        while (true)
        {
            var rawTagRequest = new RawTagRequest
            {
                TagName = tagName,
                StartTime = Timestamp.FromDateTime(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc)),
                EndTime = Timestamp.FromDateTime(DateTime.SpecifyKind(endUtc, DateTimeKind.Utc)),
                ContinuationPoint = continuationPoint,
            };

            var request = new GetRawDataRequest
            {
                View = view,
                MaxCountPerTag = 0,
                ReturnBounds = false,
                ReturnAnnotations = false,
                Cci = cci,
            };
            request.Requests.Add(rawTagRequest);

            var reply = await _client.GetRawDataAsync(request, DataCall(cancellationToken)).ConfigureAwait(false);

            if (IsNoLicense(reply.Status))
                throw new CanaryNoLicenseException();

            if (HasBadStatus(reply.Status, out var error))
                throw new InvalidOperationException("Canary GetRawData failed: " + error);

            // Exactly one RawTagRequest is sent, so only RawData[0] is read. An empty RawData ends
            // paging with whatever has been collected.
            var rawTagData = reply.RawData is { Count: > 0 } ? reply.RawData[0] : null;
            if (rawTagData is null)
                break;

            if (!string.IsNullOrEmpty(rawTagData.ErrorMessage))
                _log.LogWarning("Canary GetRawData for tag '{Tag}' reported error_message '{Error}' (error_code={Code}).",
                    tagName, rawTagData.ErrorMessage, rawTagData.ErrorCode);

            if (rawTagData.Tvqs is not null)
            {
                foreach (var tvq in rawTagData.Tvqs)
                {
                    var mapped = MapTvq(tvq);
                    if (mapped is null)
                    {
                        _log.LogDebug("Canary GetRawData for tag '{Tag}' returned a TVQ with no timestamp; dropping the point.", tagName);
                        continue;
                    }

                    result.Add(mapped.Value);
                }
            }

            page++;
            // Feed the returned continuation_point back as the next page's continuation_point (empty bytes on the first
            // page) until the server returns an empty or repeated one.
            var nextContinuationToken = rawTagData.ContinuationPoint.IsEmpty ? null : rawTagData.ContinuationPoint.ToBase64();
            // The first page sends empty bytes, which gives null here. That makes the comparison
            // with the sent token a no-op on page 1.
            var sentContinuationToken = continuationPoint.IsEmpty ? null : continuationPoint.ToBase64();
            var (continuePaging, stopReason) = ShouldContinueRawDataPaging(
                nextContinuationToken, sentContinuationToken, previousContinuationToken, page, MaxRawDataPages);
            if (!continuePaging)
            {
                if (stopReason == PagingStopReason.NoProgress)
                {
                    _log.LogWarning(
                        "Canary GetRawData for tag '{Tag}' returned a repeated continuation_point; stopping paging to avoid an infinite loop.",
                        tagName);
                }
                else if (stopReason == PagingStopReason.PageCap)
                {
                    _log.LogWarning(
                        "Canary GetRawData for tag '{Tag}' hit the {MaxPages}-page cap; stopping paging (result may be truncated).",
                        tagName, MaxRawDataPages);
                }

                break;
            }

            // previousContinuationToken is set to the token just returned, the one that is about
            // to be sent. On the next page the check therefore compares against both this page's
            // token and the one before it, which catches A -> B -> A churn.
            previousContinuationToken = nextContinuationToken;
            continuationPoint = rawTagData.ContinuationPoint;
        }

        return result;
    }

    /// <summary>True when another GetRawData page should be requested; also reports why paging stopped
    /// (<see cref="PagingStopReason"/>). Continue only while the server returns a non-empty continuation point that
    /// differs from both the one just sent and the one the previous page returned (and while under the page cap) —
    /// the latter catches A -> B -> A churn. Hard-stops at <paramref name="maxPages"/>.</summary>
    internal static (bool Continue, PagingStopReason Reason) ShouldContinueRawDataPaging(
        string? returnedContinuationToken, string? sentContinuationToken, string? previousReturnedContinuationToken, int page, int maxPages)
    {
        if (string.IsNullOrEmpty(returnedContinuationToken))
            return (false, PagingStopReason.Done);

        // A null sent token (first page) never matches. Only a non-empty returned token can reach
        // this check.
        if ((sentContinuationToken is not null && string.Equals(returnedContinuationToken, sentContinuationToken, StringComparison.Ordinal))
            || (previousReturnedContinuationToken is not null
                && string.Equals(returnedContinuationToken, previousReturnedContinuationToken, StringComparison.Ordinal)))
        {
            return (false, PagingStopReason.NoProgress);
        }

        if (page >= maxPages)
            return (false, PagingStopReason.PageCap);

        return (true, PagingStopReason.Continue);
    }

    /// <summary>The capped backoff delay before live reconnect <paramref name="attempt"/> (1-based).</summary>
    internal static TimeSpan LiveReconnectDelay(int attempt) =>
        attempt <= 1
            ? LiveReconnectBackoff[0]
            : LiveReconnectBackoff[Math.Min(attempt - 1, LiveReconnectBackoff.Length - 1)];

    /// <inheritdoc />
    public async Task SubscribeLiveAsync(
        string tag, Action<CanaryTvq> onTvq, Action onReconnected, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onTvq);
        ArgumentNullException.ThrowIfNull(onReconnected);

        // Reconnect until cancelled, with a failure counter that is only cleared by real progress (a first response, or a
        // connection that stayed established long enough) and a 5-attempt ceiling that throws so the subscription can
        // re-route rather than reconnect forever.
        var consecutiveFailures = 0;
        var isReopen = false;

        // Subscribes to live updates for `tag` and pushes each TVQ to `onTvq` until the token fires. When the stream ends
        // or faults, it is reopened after a capped backoff.
        //
        // "onReconnected" fires once per reopen, as soon as the reopened stream is established (response headers
        // received). The first open is not a reconnect; callers use it to request a backfill across the disconnect window.
        while (!cancellationToken.IsCancellationRequested)
        {
            // These locals are captured by the onAccepted closure. They are reset on every loop
            // pass so each stream open is judged on its own.
            long? establishedAt = null;
            var firedReconnectedThisOpen = false; // latch onReconnected once per stream open

            try
            {
                await RunLiveStreamOnceAsync(tag, onTvq,
                    onAccepted: () =>
                    {
                        // This marks when the stream was established, not when data arrived. A
                        // stream that stays open 30 s without sending anything still counts as
                        // healthy later.
                        establishedAt = Stopwatch.GetTimestamp(); // historian responded with headers

                        if (isReopen && !firedReconnectedThisOpen)
                        {
                            firedReconnectedThisOpen = true;
                            try
                            {
                                onReconnected();
                            }
                            catch (Exception ex)
                            {
                                _log.LogWarning(ex, "Canary live onReconnected handler threw for tag '{Tag}'; continuing.", tag);
                            }
                        }
                    },
                    onHealthy: () => consecutiveFailures = 0,
                    cancellationToken).ConfigureAwait(false);

                // Stream ended without a cancellation — reopen below.
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                break; // normal shutdown
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Canary live stream for tag '{Tag}' faulted (attempt {Attempt}/{Max}).",
                    tag, consecutiveFailures + 1, MaxLiveReconnectAttempts);

                // Falls through to reconnect.
            }

            // Check cancellation first so an operator stop never counts toward the reconnect ceiling.
            if (cancellationToken.IsCancellationRequested)
                return;

            // A connection that stayed established long enough counts as forward progress and clears the failure counter.
            if (establishedAt is { } establishedStopwatchTicks && Stopwatch.GetElapsedTime(establishedStopwatchTicks) >= HealthyEstablishedThresholdForTest)
            {
                consecutiveFailures = 0;
            }

            // A stream that ends cleanly also counts as a failure. Five short-lived opens in a
            // row, with no response and under 30 s each, make this method throw.
            consecutiveFailures++;
            if (consecutiveFailures >= MaxLiveReconnectAttempts)
            {
                // Give up with an exception that names the persistent failure so the caller can re-route.
                throw new InvalidOperationException(
                    $"Canary live stream for tag '{tag}' failed to stay connected after {MaxLiveReconnectAttempts} consecutive attempts; giving up so subscriptions can re-route.");
            }

            // The delay is read from the test seam, which defaults to LiveReconnectDelay.
            var delay = ReconnectDelayForTest(consecutiveFailures);
            _log.LogInformation("Canary live stream for tag '{Tag}' reconnecting in {Delay} (attempt {Attempt}/{Max}).",
                tag, delay, consecutiveFailures, MaxLiveReconnectAttempts);

            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The next stream open is a reopen, so onReconnected fires once it is established.
            isReopen = true;
        }
    }

    /// <summary>Runs one open→drain→close of the live stream, delivering TVQs to <paramref name="onTvq"/>. Returns normally
    /// when the stream ends; throws on a stream fault so the caller's reconnect loop owns recovery.
    /// <paramref name="onAccepted"/> fires once the response headers arrive; <paramref name="onHealthy"/> fires on the
    /// first response received.</summary>
    private async Task RunLiveStreamOnceAsync(string tag, Action<CanaryTvq> onTvq, Action? onAccepted, Action? onHealthy, CancellationToken cancellationToken)
    {
        var cci = await EnsureCciAsync(cancellationToken).ConfigureAwait(false);

        var request = new SubscribeToLiveDataRequest
        {
            Cci = cci,
            IsLastestValueOnly = false,
            IsAnnotationsEnabled = false,
            IsTagAliasingEnabled = false,
            ReportingInterval = Duration.FromTimeSpan(TimeSpan.Zero),
        };
        request.Tags.Add(tag);

        // The live stream carries no deadline; it is bound to the caller's token only.
        using var call = _client.SubscribeToLiveData(request, Call(cancellationToken));
        // The call waits for response headers before signalling acceptance. A server that never
        // sends headers holds this call until the token is cancelled, because the stream has no
        // deadline.
        await call.ResponseHeadersAsync.ConfigureAwait(false);
        // Cancellation can arrive while headers are awaited. Checking here keeps onAccepted from
        // firing for a stream that is being shut down.
        cancellationToken.ThrowIfCancellationRequested();

        // Exceptions are swallowed so a faulty callback cannot end the stream. The callback given
        // by SubscribeLiveAsync also catches its own.
        try { onAccepted?.Invoke(); } catch { }

        var healthySignalled = false;
        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // NoLicense is checked before the healthy signal. An expired-session reply therefore
            // never resets the failure counter.
            if (IsNoLicense(response.Status))
            {
                // The cci expired mid-stream: drop the cached cci so the reconnect loop reopens with a fresh one.
                ResetCci();
                throw new InvalidOperationException("Canary live stream returned NoLicense; reopening with a fresh session.");
            }

            // The first delivered response (any status) is the healthy-open signal.
            if (!healthySignalled)
            {
                healthySignalled = true;
                try { onHealthy?.Invoke(); } catch { }
            }

            var tvqsAndAnnotations = ResolveTagPayload(response, tag);
            if (tvqsAndAnnotations is null)
                continue;

            foreach (var tvq in tvqsAndAnnotations.Tvqs ?? Enumerable.Empty<GrpcTvq>())
            {
                var mapped = MapTvq(tvq);
                if (mapped is null)
                {
                    _log.LogDebug("Canary live stream for tag '{Tag}' carried a TVQ with no timestamp; dropping the point.", tag);
                    continue;
                }

                try
                {
                    onTvq(mapped.Value);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Canary live onTvq handler threw for tag '{Tag}'; continuing.", tag);
                }
            }
        }
    }

    /// <summary>Picks the <see cref="TvqsAndAnnotations"/> payload that corresponds to <paramref name="tag"/> out of the
    /// response's <c>tags_and_data</c> map. Falls back to the only entry when there is exactly one, so a server that keys
    /// the map differently still routes the stream to its subscription.</summary>
    private static TvqsAndAnnotations? ResolveTagPayload(SubscribeToLiveDataResponse response, string tag)
    {
        if (response.TagsAndData is not { Count: > 0 } all)
            return null;

        if (all.TryGetValue(tag, out var exact))
            return exact;

        // The only-entry fallback applies only when the map has exactly one key. With several keys
        // and none matching the tag, the response is skipped.
        if (all.Count == 1)
        {
            foreach (var entry in all)
                return entry.Value;
        }

        return null;
    }

    /// <summary>Splits a fully-qualified Canary tag id (<c>"&lt;view&gt;.&lt;path…&gt;.&lt;tag&gt;"</c>) into the proto's
    /// separate <c>View</c> and <c>TagName</c> fields. No dot → empty view (the historian then resolves it as a bare tag
    /// name); no id at all → both empty. Splits on the first dot so a deeper path stays in the tag name.</summary>
    internal static (string View, string TagName) SplitViewAndTag(string? fullyQualifiedTag)
    {
        if (string.IsNullOrEmpty(fullyQualifiedTag))
            return (string.Empty, string.Empty);

        // Splitting happens on the first dot. For example, "View.Area.Tag1" gives view "View" and
        // tag "Area.Tag1", and ".Tag" gives an empty view with tag "Tag".
        var firstDot = fullyQualifiedTag.IndexOf('.');
        if (firstDot < 0)
            return (string.Empty, fullyQualifiedTag);

        return (fullyQualifiedTag.Substring(0, firstDot), fullyQualifiedTag.Substring(firstDot + 1));
    }

    /// <summary>Decodes a <see cref="Canary.Utility.ProtobufSharedTypes.Variant"/> to a CLR value + full CLR type name,
    /// keyed off the proto's <c>oneof kind</c> discriminator. Returns (null, null) when the variant is unset or carries
    /// no value. A <c>DecimalValue</c> is decoded by <see cref="MapDecimalBytes"/>.</summary>
    internal static (object? Value, string? DataType) MapVariant(Variant? variant)
    {
        if (variant is null)
            return (null, null);

        switch (variant.KindCase)
        {
            case Variant.KindOneofCase.BoolValue:
                return (variant.BoolValue, "System.Boolean");
            case Variant.KindOneofCase.Int8:
                return (variant.Int8, "System.SByte");
            case Variant.KindOneofCase.Int16:
                return (variant.Int16, "System.Int16");
            case Variant.KindOneofCase.Int32Value:
                return (variant.Int32Value, "System.Int32");
            case Variant.KindOneofCase.Int64Value:
                return (variant.Int64Value, "System.Int64");
            case Variant.KindOneofCase.UInt8:
                return (variant.UInt8, "System.Byte");
            case Variant.KindOneofCase.UInt16:
                return (variant.UInt16, "System.UInt16");
            case Variant.KindOneofCase.UInt32:
                return (variant.UInt32, "System.UInt32");
            case Variant.KindOneofCase.UInt64:
                return (variant.UInt64, "System.UInt64");
            case Variant.KindOneofCase.FloatValue:
                return (variant.FloatValue, "System.Single");
            case Variant.KindOneofCase.DoubleValue:
                return (variant.DoubleValue, "System.Double");
            case Variant.KindOneofCase.StringValue:
                return (variant.StringValue, "System.String");
            case Variant.KindOneofCase.DecimalValue:
                return MapDecimalBytes(variant.DecimalValue);
            default:
                return (null, null);
        }
    }

    /// <summary>Best-effort decode of the proto <c>bytes decimal_value</c>: 8-byte buffers map to <c>double</c>; anything
    /// else falls back to a base64 string of the raw bytes so the row isn't lost. Pure.</summary>
    private static (object? Value, string? DataType) MapDecimalBytes(ByteString? bytes)
    {
        // An empty decimal still reports System.Double as the type, with a null value.
        if (bytes is null || bytes.Length == 0)
            return (null, "System.Double");

        // The 8 bytes are read with BitConverter, which uses the machine's byte order.
        if (bytes.Length == 8)
            return (BitConverter.ToDouble(bytes.ToByteArray(), 0), "System.Double");

        return (bytes.ToBase64(), "System.String");
    }

    /// <summary>Maps a wire <see cref="GrpcTvq"/> to <see cref="CanaryTvq"/>, returning null when the timestamp is missing
    /// (a row can't be ingested without a time). The value is decoded from the proto <see cref="Variant"/>. Pure.</summary>
    private static CanaryTvq? MapTvq(GrpcTvq tvq)
    {
        if (tvq.Timestamp is null)
            return null;

        var (value, dataType) = MapVariant(tvq.Value);

        // The Timestamp is converted with ToDateTime, which always gives a UTC DateTime.
        return new CanaryTvq(tvq.Timestamp.ToDateTime(), value, dataType, tvq.Quality);
    }

    /// <summary>Returns the cached cci, acquiring it via <c>GetClientConnectionId</c> on first need. Acquisition is
    /// serialized by <c>_cciLock</c>; <c>_cciStateLock</c> only wraps the cheap cache read/store.</summary>
    private async Task<int> EnsureCciAsync(CancellationToken cancellationToken)
    {
        lock (_cciStateLock)
        {
            // Fast path: once a cci is cached, callers never touch the semaphore.
            if (_cci is { } cached)
                return cached;
        }

        // Serialize the acquisition so two callers racing a not-yet-cached cci don't each mint one.
        await _cciLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_cciStateLock)
            {
                // A second check after taking _cciLock. A caller that waited while another caller
                // minted the cci returns that cci instead of minting a second session.
                if (_cci is { } cached)
                    return cached;
            }

            // The user id is "host:user", for example "plant-01:svc". It is built from the local
            // machine and account, not from configuration.
            var userId = Dns.GetHostName() + ":" + Environment.UserName;

            var request = new GetClientConnectionIdRequest
            {
                App = _clientName,
                UserId = userId,
            };

            var reply = await _client.GetClientConnectionIdAsync(request, CciCall(cancellationToken)).ConfigureAwait(false);

            if (HasBadStatus(reply.Status, out var error))
                throw new InvalidOperationException("Canary GetClientConnectionId failed: " + error);

            bool disposed;
            lock (_cciStateLock)
            {
                disposed = _disposed;
                if (!disposed)
                {
                    _cci = reply.Cci;
                    StartKeepaliveTimerLocked(reply.Cci);
                }
            }

            if (disposed)
            {
                // Acquisition lost the race against disposal: don't start a timer nothing will stop, and release the
                // freshly-minted session so it doesn't hold a license slot.
                await ReleaseCciBestEffortAsync(reply.Cci).ConfigureAwait(false);
                throw new ObjectDisposedException(nameof(CanaryClient));
            }

            return reply.Cci;
        }
        finally
        {
            _cciLock.Release();
        }
    }

    /// <summary>Re-creates the keepalive timer that renews the session every 30 s. A superseded timer is stopped first so
    /// it can't keep renewing a dead cci. Caller holds <c>_cciStateLock</c>.</summary>
    private void StartKeepaliveTimerLocked(int cci)
    {
        // Disposing the previous timer is not strictly needed for correctness, since
        // FireAndForgetKeepalive already ignores a stale cci. It does stop stray ticks.
        _keepaliveTimer?.Dispose();
        // The first tick comes a full KeepaliveInterval (30 s) after the mint, not at once.
        _keepaliveTimer = new Timer(
            _ => FireAndForgetKeepalive(cci),
            null,
            KeepaliveInterval,
            KeepaliveInterval);
    }

    /// <summary>Timer callback: starts a keepalive for <paramref name="cci"/> unless the client is disposed or the cci has
    /// been replaced, and records it as the in-flight keepalive.</summary>
    private void FireAndForgetKeepalive(int cci)
    {
        // Read _cci under _cciStateLock so a tick racing a new mint doesn't keepalive the previous cci.
        Task task;
        lock (_cciStateLock)
        {
            // A tick from a superseded timer can still run after ResetCci or a new mint. The _cci
            // comparison stops it from renewing a cci this client no longer uses.
            if (_disposed || _cci != cci)
            {
                return;
            }

            // KeepaliveAsync is started inside the lock, but it only runs synchronously up to its
            // first await. _keepaliveInFlight is set before the lock is released, so DisposeAsync
            // sees either the new task or nothing.
            task = KeepaliveAsync(cci);
            _keepaliveInFlight = task;
        }
    }

    /// <summary>Best-effort <c>KeepaliveClientConnectionId</c> — a per-tick failure is logged and swallowed so the next
    /// timer tick retries.</summary>
    private async Task KeepaliveAsync(int cci)
    {
        try
        {
            var request = new KeepaliveClientConnectionIdRequest { Cci = cci };
            var reply = await _client.KeepaliveClientConnectionIdAsync(request, CciCall(CancellationToken.None)).ConfigureAwait(false);

            if (HasBadStatus(reply.Status, out var error))
                _log.LogWarning("Canary KeepaliveClientConnectionId returned an error status: {Error}", error);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary KeepaliveClientConnectionId call failed for cci {Cci}.", cci);
        }
    }

    /// <summary>Test seam: runs the same keepalive the timer does and returns the in-flight task (a completed task when no
    /// cci is cached or the client is disposed) so the success/error/fault paths can be asserted deterministically.</summary>
    internal Task InvokeKeepaliveForTestAsync()
    {
        int? cached;
        lock (_cciStateLock)
            cached = _cci;

        if (cached is null)
            return Task.CompletedTask;

        FireAndForgetKeepalive(cached.Value);

        // This returns whatever keepalive is recorded. If the call above was skipped because the
        // client is disposed, it can be an older, already-finished task.
        lock (_cciStateLock)
            return _keepaliveInFlight ?? Task.CompletedTask;
    }

    /// <summary>Drops the cached cci (so the next call acquires a fresh one) and stops its keepalive timer.</summary>
    private void ResetCci()
    {
        lock (_cciStateLock)
        {
            _cci = null;

            // Stop renewing a cci we're discarding; EnsureCciAsync re-creates the timer after the next successful acquire.
            _keepaliveTimer?.Dispose();
            _keepaliveTimer = null;
        }
    }

    /// <summary>True when the response status carries the <c>NoLicense</c> classification — Canary's marker for an expired
    /// cci.</summary>
    private static bool IsNoLicense(ApiCallStatus? status) =>
        status?.StatusType == ApiCallStatusType.NoLicense;

    /// <summary>Builds <see cref="CallOptions"/> with the auth header and the supplied cancellation token and no deadline —
    /// used for the long-lived live stream.</summary>
    private CallOptions Call(CancellationToken ct) =>
        new(headers: _headers, cancellationToken: ct);

    /// <summary>Like <see cref="Call"/> but stamps the short <see cref="CciCallDeadline"/> so the control-plane unary RPCs
    /// don't hang forever on a server that accepts the call but never responds.</summary>
    private CallOptions CciCall(CancellationToken ct) =>
        new(headers: _headers, deadline: DateTime.UtcNow + CciCallDeadline, cancellationToken: ct);

    /// <summary>Data-path twin of <see cref="CciCall"/>: stamps the more generous data-call deadline
    /// (<see cref="DataCallDeadlineForTest"/>).</summary>
    private CallOptions DataCall(CancellationToken ct) =>
        new(headers: _headers, deadline: DateTime.UtcNow + DataCallDeadlineForTest, cancellationToken: ct);

    /// <summary>True when <paramref name="status"/> indicates a non-OK call; surfaces the historian's reason text on failure.</summary>
    private static bool HasBadStatus(ApiCallStatus? status, out string error)
    {
        if (status is null)
        {
            error = "no status in response";
            return true;
        }

        var type = status.StatusType;

        // A zero (default) status type and CheckExtendedStatus both count as success with an empty
        // error text. Every other value, including NoLicense, is a failure, and a missing status
        // is a failure too.
        if (type == default(ApiCallStatusType) || type == ApiCallStatusType.CheckExtendedStatus)
        {
            error = "";
            return false;
        }

        error = $"{status.StatusType}: {status.StatusErrorMessage}";
        return true;
    }

    /// <summary>Stops the keepalive timer, waits (bounded) for an in-flight keepalive, releases the cci (bounded) and
    /// disposes the channel. Left live, the cci would keep occupying one of the historian's licensed session slots.</summary>
    public async ValueTask DisposeAsync()
    {
        Timer? timer;
        int? cci;

        lock (_cciStateLock)
        {
            // A second DisposeAsync returns at once, so the release RPC is sent at most once.
            if (_disposed)
                return;

            _disposed = true;

            // The cci and timer are captured under the lock together with setting _disposed. After
            // this point, a keepalive tick or a new acquisition sees _disposed and neither starts
            // a keepalive nor caches a new cci.
            cci = _cci;
            timer = _keepaliveTimer;
            _keepaliveTimer = null;
        }

        // Stop the timer first so no new keepalive starts; the asynchronous dispose waits for a running callback
        // without blocking the caller's thread.
        if (timer is not null)
            await timer.DisposeAsync().ConfigureAwait(false);

        Task? keepaliveInFlight;
        lock (_cciStateLock)
        {
            keepaliveInFlight = _keepaliveInFlight;
        }

        // Bounded wait for a keepalive that may be mid-RPC, so disposal never hangs on a wedged channel.
        if (keepaliveInFlight is not null && ReferenceEquals(
            await Task.WhenAny(keepaliveInFlight, Task.Delay(DisposeReleaseTimeoutForTest)).ConfigureAwait(false), keepaliveInFlight))
        {
            // The wait here only observes the task that already won WhenAny. KeepaliveAsync
            // catches its own exceptions, so the catch is only a backstop.
            try { await keepaliveInFlight.ConfigureAwait(false); } catch { /* swallow — best-effort */ }
        }
        else if (keepaliveInFlight is not null)
        {
            _log.LogWarning("Canary in-flight keepalive did not complete within {Timeout}; abandoning it so disposal doesn't hang.", DisposeReleaseTimeoutForTest);
        }

        if (cci is not null)
        {
            // Bounded final release for the same reason; if it times out, the session stays occupied until the
            // historian times it out on its side.
            var release = ReleaseCciBestEffortAsync(cci.Value);
            // Whichever task finishes first decides the path. If the release wins, it is awaited
            // so its completion is observed; if the delay wins, the release keeps running
            // unobserved while disposal carries on.
            if (ReferenceEquals(await Task.WhenAny(release, Task.Delay(DisposeReleaseTimeoutForTest)).ConfigureAwait(false), release))
                await release.ConfigureAwait(false);
            else
                _log.LogWarning("Canary ReleaseClientConnectionId for cci {Cci} did not complete within {Timeout}; abandoning it so disposal doesn't hang.", cci.Value, DisposeReleaseTimeoutForTest);
        }

        // _channel is null when the client came from the stub constructor, hence the
        // null-conditional.
        _channel?.Dispose();
        // Disposed last so that an acquisition finishing after _disposed was set can still release
        // the lock in its finally. That acquisition then sees _disposed and releases its new cci.
        _cciLock.Dispose();
    }

    private async Task ReleaseCciBestEffortAsync(int cci)
    {
        try
        {
            var request = new ReleaseClientConnectionIdRequest { Cci = cci };
            await _client.ReleaseClientConnectionIdAsync(request, CciCall(CancellationToken.None)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary ReleaseClientConnectionId failed for cci {Cci} during disposal.", cci);
        }
    }

    /// <summary>Raised by the raw-data path when the historian reports NoLicense, triggering the fresh-cci retry.</summary>
    private sealed class CanaryNoLicenseException : Exception
    {
        public CanaryNoLicenseException()
        {
        }
    }
}
