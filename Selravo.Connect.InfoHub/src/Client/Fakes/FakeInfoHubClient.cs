using System.Collections.Concurrent;

namespace Selravo.Connect.InfoHub.Client.Fakes;

public sealed class FakeInfoHubClient : IInfoHubClient, IAsyncDisposable
{
    /// <summary>
    /// Queues keep seeding order; every read copies them with ToArray, so results come back in the
    /// order seeded and a later seed never changes a list already returned.
    /// </summary>
    private readonly ConcurrentQueue<InfoHubFolder> _topLevelFolders = new();
    /// <summary>
    /// Children are keyed by parent id, and a parent with nothing seeded reads as an empty array
    /// rather than failing.
    /// </summary>
    private readonly ConcurrentDictionary<int, ConcurrentQueue<InfoHubFolder>> _childFoldersByParentId = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<InfoHubMetric>> _metricsByFolderId = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<InfoHubEventScheme>> _eventSchemesByFolderId = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<InfoHubMeasure>> _measuresByMetricId = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<InfoHubMeasure>> _measuresByEventSchemeId = new();
    /// <summary>
    /// Stored by plain assignment, so seeding the same measure id again replaces both lists
    /// together, and a null list stays null when read back.
    /// </summary>
    private readonly ConcurrentDictionary<int, (IReadOnlyList<int>? Calendars, IReadOnlyList<int>? EventSchemes)> _associationsByMeasureId = new();
    private readonly ConcurrentDictionary<int, List<InfoHubTagValue>> _tagValuesById = new();
    /// <summary>
    /// Keyed by measure id and scope together, so one measure seeded under two scopes holds two
    /// independent lists; each list is locked on itself whenever it is added to, removed from or
    /// copied.
    /// </summary>
    private readonly ConcurrentDictionary<(int MeasureId, InfoHubMeasureDataScope Scope), List<InfoHubMeasureValue>> _measureValuesByScope = new();
    private readonly ConcurrentDictionary<int, List<InfoHubEventOccurrence>> _eventOccurrencesBySchemeId = new();
    /// <summary>
    /// String keys use the dictionary's default ordinal comparison, so a search matches only a
    /// query seeded with exactly the same characters and case.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<InfoHubSearchResult>> _searchResultsByQuery = new();
    private readonly ConcurrentQueue<InfoHubEnumerationGroup> _enumerationGroups = new();
    private readonly ConcurrentQueue<InfoHubEnumeration> _enumerations = new();
    private readonly ConcurrentQueue<InfoHubTimeScheme> _timeSchemes = new();
    private readonly ConcurrentQueue<InfoHubChart> _charts = new();
    private readonly ConcurrentQueue<InfoHubDashboard> _dashboards = new();
    private readonly ConcurrentQueue<InfoHubInformationFolder> _informationFolders = new();
    private readonly ConcurrentQueue<InfoHubTemplateFolder> _templateFolders = new();
    private readonly ConcurrentQueue<InfoHubTemplateMetric> _templateMetrics = new();
    private readonly ConcurrentQueue<InfoHubTemplateMeasure> _templateMeasures = new();
    private readonly ConcurrentQueue<InfoHubTemplateEventScheme> _templateEventSchemes = new();
    /// <summary>
    /// A count rather than a flag, so a test can check how many times an owner disposed the client;
    /// none of the read methods consult it.
    /// </summary>
    private int _disposeCount;
    /// <summary>
    /// Declared volatile so that a fault set or cleared on one thread is seen by reads running on
    /// another.
    /// </summary>
    private volatile Exception? _browseFault;
    private volatile Exception? _periodReadFault;
    private int _measureDataRequestCount;
    private int _eventDataRequestCount;
    /// <summary>
    /// Used only by GetTagDataAsync, where it decides how many simulated requests one tag read
    /// costs.
    /// </summary>
    private readonly int _rowLimitPerPage;
    private int _tagDataRequestCount;

    public int DisposeCount => Volatile.Read(ref _disposeCount);

    public ValueTask DisposeAsync()
    {
        // Interlocked so that disposals racing on several threads are each counted.
        Interlocked.Increment(ref _disposeCount);
        return ValueTask.CompletedTask;
    }

    /// <summary>Fault-injection: subsequent browse reads throw <paramref name="exception"/> until cleared.</summary>
    public void FailBrowseWith(Exception exception) => _browseFault = exception;

    /// <summary>Fault-injection: clears the injected browse fault.</summary>
    public void ClearBrowseFault() => _browseFault = null;

    private void ThrowIfBrowseFaulted()
    {
        if (_browseFault is { } fault)
        {
            // Every faulted browse read rethrows this same exception instance until
            // ClearBrowseFault is called.
            throw fault;
        }
    }

    /// <summary>Fault-injection: subsequent archive/event period reads throw
    /// <paramref name="exception"/> (for example a timeout) until cleared.</summary>
    public void FailPeriodReadsWith(Exception exception) => _periodReadFault = exception;

    /// <summary>Fault-injection: clears the injected period-read fault.</summary>
    public void ClearPeriodReadFault() => _periodReadFault = null;

    public int MeasureDataRequestCount => Volatile.Read(ref _measureDataRequestCount);

    public int EventDataRequestCount => Volatile.Read(ref _eventDataRequestCount);

    public InfoHubDataOptions? LastMeasureDataOptions { get; private set; }

    /// <summary>
    /// With the default of 1000 rows, a tag read over 2,500 matching values counts as three
    /// requests.
    /// </summary>
    public FakeInfoHubClient(int rowLimitPerPage = 1000)
    {
        _rowLimitPerPage = rowLimitPerPage;
    }

    public int TagDataRequestCount => _tagDataRequestCount;

    public void SeedTopLevelFolder(InfoHubFolder folder)
        => _topLevelFolders.Enqueue(folder);

    public void SeedChildFolder(int parentId, InfoHubFolder folder)
        => _childFoldersByParentId.GetOrAdd(parentId, static _ => new ConcurrentQueue<InfoHubFolder>()).Enqueue(folder);

    public void SeedMetric(int folderId, InfoHubMetric metric)
        => _metricsByFolderId.GetOrAdd(folderId, static _ => new ConcurrentQueue<InfoHubMetric>()).Enqueue(metric);

    public void SeedEventScheme(int folderId, InfoHubEventScheme eventScheme)
        => _eventSchemesByFolderId.GetOrAdd(folderId, static _ => new ConcurrentQueue<InfoHubEventScheme>()).Enqueue(eventScheme);

    public void SeedMetricMeasure(int metricId, InfoHubMeasure measure)
        => _measuresByMetricId.GetOrAdd(metricId, static _ => new ConcurrentQueue<InfoHubMeasure>()).Enqueue(measure);

    public void SeedEventSchemeMeasure(int eventSchemeId, InfoHubMeasure measure)
        => _measuresByEventSchemeId.GetOrAdd(eventSchemeId, static _ => new ConcurrentQueue<InfoHubMeasure>()).Enqueue(measure);

    public void SeedMeasureAssociations(int measureId, IReadOnlyList<int>? calendars = null, IReadOnlyList<int>? eventSchemes = null)
        => _associationsByMeasureId[measureId] = (calendars, eventSchemes);

    public void SeedTagValue(int tagId, InfoHubTagValue value)
        => _tagValuesById.GetOrAdd(tagId, static _ => new List<InfoHubTagValue>()).Add(value);

    public void SeedMeasureValue(int measureId, InfoHubMeasureDataScope scope, InfoHubMeasureValue value)
    {
        var list = _measureValuesByScope.GetOrAdd((measureId, scope), static _ => new List<InfoHubMeasureValue>());
        lock (list)
        {
            list.Add(value);
        }
    }

    public void RemoveMeasureValue(int measureId, InfoHubMeasureDataScope scope, long valueId)
    {
        if (!_measureValuesByScope.TryGetValue((measureId, scope), out var list))
        {
            return;
        }

        lock (list)
        {
            // Removes every value carrying that id, so duplicates seeded under one ValueId
            // disappear together; an unknown measure and scope pair, or an id that is absent,
            // changes nothing.
            list.RemoveAll(v => v.ValueId == valueId);
        }
    }

    public void SeedEventOccurrence(int eventSchemeId, InfoHubEventOccurrence occurrence)
    {
        var list = _eventOccurrencesBySchemeId.GetOrAdd(eventSchemeId, static _ => new List<InfoHubEventOccurrence>());
        lock (list)
        {
            list.Add(occurrence);
        }
    }

    public void RemoveEventOccurrence(int eventSchemeId, long occurrenceId)
    {
        if (!_eventOccurrencesBySchemeId.TryGetValue(eventSchemeId, out var list))
        {
            return;
        }

        lock (list)
        {
            // Works like RemoveMeasureValue: every occurrence with the id goes, and an unseeded
            // scheme or id is ignored.
            list.RemoveAll(o => o.Id == occurrenceId);
        }
    }

    public void SeedSearchResult(string query, InfoHubSearchResult result)
        => _searchResultsByQuery.GetOrAdd(query, static _ => new List<InfoHubSearchResult>()).Add(result);

    public void SeedEnumerationGroup(InfoHubEnumerationGroup group)
        => _enumerationGroups.Enqueue(group);

    public void SeedEnumeration(InfoHubEnumeration enumeration)
        => _enumerations.Enqueue(enumeration);

    public void SeedTimeScheme(InfoHubTimeScheme timeScheme)
        => _timeSchemes.Enqueue(timeScheme);

    public void SeedChart(InfoHubChart chart)
        => _charts.Enqueue(chart);

    public void SeedDashboard(InfoHubDashboard dashboard)
        => _dashboards.Enqueue(dashboard);

    public void SeedInformationFolder(InfoHubInformationFolder folder)
        => _informationFolders.Enqueue(folder);

    public void SeedTemplateFolder(InfoHubTemplateFolder folder)
        => _templateFolders.Enqueue(folder);

    public void SeedTemplateMetric(InfoHubTemplateMetric metric)
        => _templateMetrics.Enqueue(metric);

    public void SeedTemplateMeasure(InfoHubTemplateMeasure measure)
        => _templateMeasures.Enqueue(measure);

    public void SeedTemplateEventScheme(InfoHubTemplateEventScheme eventScheme)
        => _templateEventSchemes.Enqueue(eventScheme);

    public Task<IReadOnlyList<InfoHubFolder>> GetTopLevelFoldersAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        // The fault check comes first, so a faulted read returns nothing and does not touch the
        // seeded data.
        return Task.FromResult<IReadOnlyList<InfoHubFolder>>(_topLevelFolders.ToArray());
    }

    public Task<IReadOnlyList<InfoHubFolder>> GetChildFoldersAsync(int parentId, CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        // A missing parent id yields a shared empty array instead of a missing-key error.
        return Task.FromResult<IReadOnlyList<InfoHubFolder>>(_childFoldersByParentId.TryGetValue(parentId, out var queue) ? queue.ToArray() : Array.Empty<InfoHubFolder>());
    }

    public Task<IReadOnlyList<InfoHubMetric>> GetMetricsAsync(int folderId, CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        return Task.FromResult<IReadOnlyList<InfoHubMetric>>(_metricsByFolderId.TryGetValue(folderId, out var queue) ? queue.ToArray() : Array.Empty<InfoHubMetric>());
    }

    public Task<IReadOnlyList<InfoHubEventScheme>> GetEventSchemesAsync(int folderId, CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        return Task.FromResult<IReadOnlyList<InfoHubEventScheme>>(_eventSchemesByFolderId.TryGetValue(folderId, out var queue) ? queue.ToArray() : Array.Empty<InfoHubEventScheme>());
    }

    public Task<IReadOnlyList<InfoHubMeasure>> GetMetricMeasuresAsync(int metricId, IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null, CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        IEnumerable<InfoHubMeasure> measures = _measuresByMetricId.TryGetValue(metricId, out var queue) ? (IEnumerable<InfoHubMeasure>)queue.ToArray() : Array.Empty<InfoHubMeasure>();
        // Filter runs before WithAssociations, and ToArray materialises the result so the deferred
        // Where clauses are evaluated once, here.
        return Task.FromResult<IReadOnlyList<InfoHubMeasure>>(Filter(measures, intervalTypes, retrievalTypes).Select(WithAssociations).ToArray());
    }

    public Task<IReadOnlyList<InfoHubMeasure>> GetEventSchemeMeasuresAsync(int eventSchemeId, IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null, CancellationToken cancellationToken = default)
    {
        ThrowIfBrowseFaulted();
        IEnumerable<InfoHubMeasure> measures = _measuresByEventSchemeId.TryGetValue(eventSchemeId, out var queue) ? (IEnumerable<InfoHubMeasure>)queue.ToArray() : Array.Empty<InfoHubMeasure>();
        return Task.FromResult<IReadOnlyList<InfoHubMeasure>>(Filter(measures, intervalTypes, retrievalTypes).Select(WithAssociations).ToArray());
    }

    private InfoHubMeasure WithAssociations(InfoHubMeasure measure)
    {
        // Only metric measures carry the calendar/event-scheme associations;
        // any seeded values for other kinds are dropped.
        if (measure.Kind != InfoHubEntityKind.Measure
            || !_associationsByMeasureId.TryGetValue(measure.Id, out var association))
        {
            // Clearing both lists here means a seeded measure that already carries association
            // data never leaks it through a read.
            return measure with { Calendars = null, EventSchemes = null };
        }

        return measure with { Calendars = association.Calendars, EventSchemes = association.EventSchemes };
    }

    private static IEnumerable<InfoHubMeasure> Filter(IEnumerable<InfoHubMeasure> measures, IReadOnlyCollection<InfoHubIntervalType>? intervalTypes, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes)
    {
        // A null or empty collection means no filtering on that property; when both are given a
        // measure must match both, so interval types {A} and retrieval types {X, Y} keep only
        // measures with interval A and retrieval X or Y.
        if (intervalTypes is { Count: > 0 })
        {
            measures = measures.Where(m => intervalTypes.Contains(m.IntervalType));
        }

        if (retrievalTypes is { Count: > 0 })
        {
            measures = measures.Where(m => retrievalTypes.Contains(m.RetrievalType));
        }

        return measures;
    }

    public Task<IReadOnlyList<InfoHubTagValue>> GetTagDataAsync(int tagId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default)
    {
        // The window is read in row-limit-sized pages, each counted as one
        // request (at least one per call); values are returned ascending by
        // timestamp.
        var ascending = _tagValuesById.TryGetValue(tagId, out var list)
            ? list.Where(v => v.Timestamp >= start && v.Timestamp <= end).OrderBy(v => v.Timestamp).ToArray()
            : Array.Empty<InfoHubTagValue>();
        var values = new List<InfoHubTagValue>();
        var offset = 0;
        // A do-while so even an empty window costs one request: with 0 matches one empty page is
        // counted, and with a limit of 1000 and 2,500 matches the pages are 1000, 1000 and 500,
        // giving three requests.
        do
        {
            var page = ascending.Skip(offset).Take(_rowLimitPerPage).ToArray();
            Interlocked.Increment(ref _tagDataRequestCount);
            values.AddRange(page);
            // The offset advances by the rows actually taken, so the loop ends as soon as the
            // last, possibly short, page has been added.
            offset += page.Length;
        }
        while (offset < ascending.Length);

        return Task.FromResult<IReadOnlyList<InfoHubTagValue>>(values);
    }

    public Task<IReadOnlyList<InfoHubMeasureValue>> GetMeasureDataAsync(int measureId, InfoHubMeasureDataScope scope, DateTimeOffset start, DateTimeOffset end, InfoHubDataOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The counter and LastMeasureDataOptions are updated before the fault check, so calls that
        // throw an injected period fault are still counted and recorded.
        Interlocked.Increment(ref _measureDataRequestCount);
        // Null options count as None, so no details are returned and, in calendar scope, only
        // values without attributes are kept.
        options ??= InfoHubDataOptions.None;
        LastMeasureDataOptions = options;
        if (_periodReadFault is { } periodFault)
        {
            throw periodFault;
        }
        var all = Array.Empty<InfoHubMeasureValue>();
        if (_measureValuesByScope.TryGetValue((measureId, scope), out var list))
        {
            // Only the copy is taken under the lock; filtering and projection then run on the
            // snapshot, so concurrent seeding cannot disturb them.
            lock (list)
            {
                all = list.ToArray();
            }
        }
        var isCalendar = scope is InfoHubMeasureDataScope.Calendar;
        // Example for a window of 10:00 to 12:00: a value from 09:00 to 11:00 is reported with
        // PeriodStart 10:00 and Duration 3,600,000 ms, the span from window start to its own end,
        // while a value starting at 10:30 keeps its PeriodStart and Duration unchanged.
        var selected = all
            // calendar scope uses the calendar window rule; other scopes return
            // values overlapping the window
            .Where(v => isCalendar ? InCalendarWindow(v, start, end) : OverlapsWindow(v, start, end))
            // calendar values are kept only when their attribute presence
            // matches the requested attribute flag
            .Where(v => !isCalendar || ((v.Attributes?.Count ?? 0) > 0) == options.Attributes)
            .Select(v => v with
            {
                // report the window-clamped value, but keep the underlying
                // duration for values starting inside the window
                PeriodStart = v.PeriodStart <= start ? start : v.PeriodStart,
                Duration = v.PeriodStart < start && v.PeriodEnd is { } end ? (end - start).TotalMilliseconds : v.Duration,
                // detail flags strip heavier payload pieces
                Attributes = options.Attributes ? v.Attributes : null,
                Comments = options.Comments ? v.Comments : null,
                User = options.Users ? v.User : null,
                Limits = options.Limits ? v.Limits : null
            })
            .OrderBy(v => v.PeriodStart)
            .ToArray();

        return Task.FromResult<IReadOnlyList<InfoHubMeasureValue>>(selected);
    }

    /// <summary>
    /// A value with no PeriodEnd never matches, and one that starts inside the window but ends
    /// after it is excluded: for a window of 10:00 to 12:00, a value from 11:00 to 13:00 fails here
    /// but passes OverlapsWindow.
    /// </summary>
    private static bool InCalendarWindow(InfoHubMeasureValue v, DateTimeOffset start, DateTimeOffset end)
        => v.PeriodEnd is { } pend
           // intervals completely within [start, end]
           && ((v.PeriodStart >= start && pend <= end)
               // or a value starting before the window that still holds at its start
               || (v.PeriodStart < start && pend >= start));

    /// <summary>
    /// Both bounds are inclusive, and a value with no end counts as still running, so it matches
    /// whenever it starts no later than the window end.
    /// </summary>
    private static bool OverlapsWindow(InfoHubMeasureValue v, DateTimeOffset start, DateTimeOffset end)
        => v.PeriodStart <= end && (v.PeriodEnd is null || v.PeriodEnd >= start);

    public Task<IReadOnlyList<InfoHubEventOccurrence>> GetEventOccurrencesAsync(int eventSchemeId, DateTimeOffset start, DateTimeOffset end, InfoHubDataOptions? options = null, CancellationToken cancellationToken = default)
    {
        // As with measure data, the request is counted before the fault check, but the options are
        // not recorded anywhere.
        Interlocked.Increment(ref _eventDataRequestCount);
        options ??= InfoHubDataOptions.None;
        if (_periodReadFault is { } periodFault)
        {
            throw periodFault;
        }
        var all = Array.Empty<InfoHubEventOccurrence>();
        if (_eventOccurrencesBySchemeId.TryGetValue(eventSchemeId, out var list))
        {
            lock (list)
            {
                all = list.ToArray();
            }
        }
        // Occurrences use the same inclusive overlap rule as OverlapsWindow, but their PeriodStart
        // is not clamped to the window, so an occurrence starting before start keeps its own start
        // time.
        var selected = all
            // events overlapping [start, end]
            .Where(o => o.PeriodStart <= end && (o.PeriodEnd is null || o.PeriodEnd >= start))
            // detail flags strip heavier payload pieces
            .Select(o => o with
            {
                Comments = options.Comments ? o.Comments : null,
                User = options.Users ? o.User : null
            })
            .OrderBy(o => o.PeriodStart)
            .ToArray();

        return Task.FromResult<IReadOnlyList<InfoHubEventOccurrence>>(selected);
    }

    /// <summary>
    /// Search and the catalogue reads below ignore both injected faults and update no counters.
    /// </summary>
    public Task<IReadOnlyList<InfoHubSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubSearchResult>>(
            _searchResultsByQuery.TryGetValue(query, out var list) ? list.ToArray() : Array.Empty<InfoHubSearchResult>());

    /// <summary>
    /// Catalogue lists are not keyed by anything and come back in the order they were seeded.
    /// </summary>
    public Task<IReadOnlyList<InfoHubEnumerationGroup>> GetEnumerationGroupsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubEnumerationGroup>>(_enumerationGroups.ToArray());

    public Task<IReadOnlyList<InfoHubEnumeration>> GetEnumerationsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubEnumeration>>(_enumerations.ToArray());

    public Task<IReadOnlyList<InfoHubTimeScheme>> GetTimeSchemesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubTimeScheme>>(_timeSchemes.ToArray());

    public Task<IReadOnlyList<InfoHubChart>> GetChartsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubChart>>(_charts.ToArray());

    public Task<IReadOnlyList<InfoHubDashboard>> GetDashboardsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubDashboard>>(_dashboards.ToArray());

    public Task<IReadOnlyList<InfoHubInformationFolder>> GetInformationFoldersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubInformationFolder>>(_informationFolders.ToArray());

    public Task<IReadOnlyList<InfoHubTemplateFolder>> GetTemplateFoldersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubTemplateFolder>>(_templateFolders.ToArray());

    public Task<IReadOnlyList<InfoHubTemplateMetric>> GetTemplateMetricsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubTemplateMetric>>(_templateMetrics.ToArray());

    public Task<IReadOnlyList<InfoHubTemplateMeasure>> GetTemplateMeasuresAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubTemplateMeasure>>(_templateMeasures.ToArray());

    /// <summary>
    /// Like the other catalogue reads, each call returns a fresh array, so callers may hold on to
    /// it while seeding continues.
    /// </summary>
    public Task<IReadOnlyList<InfoHubTemplateEventScheme>> GetTemplateEventSchemesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InfoHubTemplateEventScheme>>(_templateEventSchemes.ToArray());
}
