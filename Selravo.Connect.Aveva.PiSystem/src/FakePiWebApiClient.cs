namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// In-memory <see cref="IPiWebApiClient"/> for driver and health-probe tests.
/// <see cref="Points"/> is the point population <see cref="BrowsePointsAsync"/>
/// (unfiltered) returns; <see cref="Recorded"/> keys recorded history by PI
/// point path — queries for a path not in the dictionary return an empty set
/// (valid zero-row answer, not an error). Filtered browse calls record the
/// filter in <see cref="BrowsePointsCalls"/> but return the whole
/// <see cref="Points"/> list rather than interpreting the PI wildcard
/// semantics — tests exercising the driver's name-wildcard filtering assert
/// the filter string reaches the client, not that this fake filters.
/// Throwable from any method for transport-failure tests.
///
/// Streaming-updates state: <see cref="Recorded"/> is keyed by point path
/// while <see cref="_pendingByWebId"/> is keyed by WebID, so a test must
/// push under the WebID the registration resolved to or the push lands in
/// an empty bucket. <see cref="PushStreamUpdate"/> buffers a value for the
/// next <see cref="PollStreamUpdatesAsync"/>; <see cref="ExpireMarker"/>
/// makes polls with that marker throw <see cref="PiMarkerExpiredException"/>.
/// </summary>
public sealed class FakePiWebApiClient : IPiWebApiClient, IAsyncDisposable
{
    public string ProductVersion { get; set; } = "2023 SP3 (4.4.0.16)";

    public List<PiTag> Points { get; } = new();

    /// <summary>
    /// Records every <see cref="BrowsePointsAsync"/> nameFilter argument in
    /// call order.
    /// </summary>
    public List<string?> BrowsePointsCalls { get; } = new();

    public Dictionary<string, List<PiTvq>> Recorded { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Records every <see cref="GetRecordedAsync"/> path+window argument in
    /// call order — mirrors <see cref="BrowsePointsCalls"/>.
    /// </summary>
    public List<(string Path, DateTime StartUtc, DateTime EndUtc)>
        GetRecordedCalls { get; } = new();

    public int RegisterStreamUpdatesCallCount { get; private set; }

    /// <summary>
    /// Records every <see cref="RegisterStreamUpdatesAsync"/> path argument
    /// in call order — populated before the
    /// <see cref="RegisterStreamUpdatesThrows"/> check, so attempted calls
    /// are tracked independent of success.
    /// </summary>
    public List<string> RegisterStreamUpdatesCalls { get; } = new();

    /// <summary>
    /// Resolves a registration path to the WebID the fake's stream-update
    /// buffer is keyed by. When null (the default), the fake looks the path
    /// up in <see cref="Points"/> by its PI-point Path and uses the matched
    /// tag's WebID, falling back to echoing the path itself as the WebID when
    /// no tag matches.
    /// </summary>
    public Func<string, string>? ResolveWebId { get; set; }

    /// <summary>
    /// Per-WebID monotonic counter used to build fake marker strings — each
    /// <see cref="RegisterStreamUpdatesAsync"/> and each unexpired poll
    /// advances the counter, so consecutive markers always differ.
    /// Case-sensitive comparison so a path maps to exactly one WebID bucket.
    /// </summary>
    private readonly Dictionary<string, int> _markerCounters =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Buffered updates keyed by WebID.
    /// </summary>
    private readonly Dictionary<string, List<PiTvq>> _pendingByWebId =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Marker strings that make <see cref="PollStreamUpdatesAsync"/> throw
    /// <see cref="PiMarkerExpiredException"/>.
    /// </summary>
    private readonly HashSet<string> _expiredMarkers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Records every <see cref="PollStreamUpdatesAsync"/> marker argument in
    /// call order.
    /// </summary>
    public List<string> PollStreamUpdatesCalls { get; } = new();

    public int PollStreamUpdatesCallCount { get; private set; }

    public Func<CancellationToken, Exception>? GetServerInfoImpl { get; set; }
    public Func<string?, IReadOnlyList<PiTag>>? BrowsePointsImpl { get; set; }
    public Func<string?, CancellationToken, Exception>? BrowsePointsThrows { get; set; }
    public Func<string, DateTime, DateTime, CancellationToken, Exception>? GetRecordedThrows { get; set; }
    public Func<string, CancellationToken, Exception>? RegisterStreamUpdatesThrows { get; set; }
    public Func<string, CancellationToken, Exception>? PollStreamUpdatesThrows { get; set; }

    public int GetServerInfoCallCount { get; private set; }
    public int BrowsePointsCallCount { get; private set; }
    public int GetRecordedCallCount { get; private set; }
    public bool Disposed { get; private set; }

    public Task<PiWebApiServerInfo> GetServerInfoAsync(CancellationToken cancellationToken)
    {
        GetServerInfoCallCount++;
        // The hook's exception is thrown directly by the call, not returned as a faulted task. The
        // same holds for every throw hook here.
        if (GetServerInfoImpl is not null) throw GetServerInfoImpl(cancellationToken);
        return Task.FromResult(new PiWebApiServerInfo(ProductVersion));
    }

    public Task<IReadOnlyList<PiTag>> BrowsePointsAsync(string? nameFilter, CancellationToken cancellationToken)
    {
        BrowsePointsCallCount++;
        BrowsePointsCalls.Add(nameFilter);
        // The throw hook takes precedence over BrowsePointsImpl, and the filter is recorded before
        // either runs.
        if (BrowsePointsThrows is not null) throw BrowsePointsThrows(nameFilter, cancellationToken);
        if (BrowsePointsImpl is not null) return Task.FromResult(BrowsePointsImpl(nameFilter));
        // This returns the Points list instance itself, so later changes to Points show through
        // earlier results.
        return Task.FromResult<IReadOnlyList<PiTag>>(Points);
    }

    public Task<IReadOnlyList<PiTvq>> GetRecordedAsync(
        string path, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        GetRecordedCallCount++;
        GetRecordedCalls.Add((path, startUtc, endUtc));
        if (GetRecordedThrows is not null) throw GetRecordedThrows(path, startUtc, endUtc, cancellationToken);
        // A known path returns its stored list as-is. An unknown path gets a new empty list each
        // time.
        return Task.FromResult<IReadOnlyList<PiTvq>>(Recorded.TryGetValue(path, out var rows) ? rows : new List<PiTvq>());
    }

    public Task<PiWebId> RegisterStreamUpdatesAsync(string path, CancellationToken cancellationToken)
    {
        RegisterStreamUpdatesCallCount++;
        RegisterStreamUpdatesCalls.Add(path);
        if (RegisterStreamUpdatesThrows is not null) throw RegisterStreamUpdatesThrows(path, cancellationToken);

        // Lookup order is ResolveWebId, then the first tag in Points with an ordinally equal Path,
        // then the path itself.
        var webId = ResolveWebId?.Invoke(path)
            ?? Points.FirstOrDefault(p =>
                    string.Equals(p.Path, path, StringComparison.Ordinal))?.WebId
            ?? path;
        // A WebID's first marker is "<webId>#1". Registering the same WebID again continues its
        // counter rather than restarting it.
        var counter = _markerCounters.TryGetValue(webId, out var c) ? c + 1 : 1;
        _markerCounters[webId] = counter;
        var marker = $"{webId}#{counter}";
        return Task.FromResult(new PiWebId(webId, marker));
    }

    public Task<PiStreamUpdatesPage> PollStreamUpdatesAsync(
        string marker, CancellationToken cancellationToken)
    {
        PollStreamUpdatesCallCount++;
        PollStreamUpdatesCalls.Add(marker);
        if (PollStreamUpdatesThrows is not null) throw PollStreamUpdatesThrows(marker, cancellationToken);

        // Checked after the call is recorded and after the throw hook, and before the counter or
        // buffer change. A rejected poll therefore leaves the state untouched.
        if (_expiredMarkers.Contains(marker))
            throw new PiMarkerExpiredException($"Marker '{marker}' has expired.");

        // The fake keys its marker strings as "<webId>#<counter>", so
        // stripping back to everything before the last '#' recovers the
        // WebID.
        var webId = marker.Contains('#') ? marker[..marker.LastIndexOf('#')] : marker;
        // Copy before clearing, because the returned page would otherwise share the bucket list
        // and be emptied by the Clear below. An absent or empty bucket gives an empty page.
        var buffered = _pendingByWebId.TryGetValue(webId, out var pending) && pending.Count > 0
            ? pending.ToList()
            : new List<PiTvq>();
        // Pending is null when nothing was ever pushed for this WebID. Draining happens only on a
        // successful poll, so an expired or throwing poll keeps the buffer.
        pending?.Clear();

        // Each successful poll advances the same counter as registration. Register "W#1", then
        // poll, and the next marker is "W#2". Older markers stay pollable unless expired.
        var counter = _markerCounters.TryGetValue(webId, out var c) ? c + 1 : 1;
        _markerCounters[webId] = counter;
        var nextMarker = $"{webId}#{counter}";
        return Task.FromResult(new PiStreamUpdatesPage(buffered, nextMarker));
    }

    /// <summary>Buffers a value to be returned by the next
    /// <see cref="PollStreamUpdatesAsync"/> call bound to
    /// <paramref name="webId"/> (a WebID, not a tag path).</summary>
    public void PushStreamUpdate(string webId, PiTvq value)
    {
        // Pushes accumulate in order, and may come before registration. They are delivered by the
        // next successful poll whose marker strips to this WebID.
        if (!_pendingByWebId.TryGetValue(webId, out var bucket))
            bucket = _pendingByWebId[webId] = new List<PiTvq>();
        bucket.Add(value);
    }

    /// <summary>
    /// Marks the marker most recently issued for <paramref name="webId"/> as
    /// expired, so polling with it throws
    /// <see cref="PiMarkerExpiredException"/> — a subsequent re-register/poll
    /// uses a fresh marker (the counter has advanced) and therefore succeeds.
    /// </summary>
    public void ExpireMarker(string webId)
    {
        // Expires only the latest issued marker, so after "W#1" and a poll giving "W#2", only
        // "W#2" throws. This does nothing if the WebID was never registered or polled.
        if (_markerCounters.TryGetValue(webId, out var current))
            _expiredMarkers.Add($"{webId}#{current}");
    }

    public ValueTask DisposeAsync()
    {
        // This only sets the flag, and later calls still work normally.
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}
