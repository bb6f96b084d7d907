// Stand-in for InfoHub's REST API (/api/v2), as the InfoHub connector (010, HttpInfoHubClient)
// calls it. Every request must carry the data's ServerKey token as "Authorization: Bearer";
// else 401. Every answer is a JSON array taken from the data it is given:
//   GET folders                          top-level folders (no parent)
//   GET folders/{id}/folders             child folders
//   GET folders/{id}/metrics             metrics in a folder
//   GET folders/{id}/events              event schemes in a folder
//   GET metrics/{id}/measures            a metric's measures (intervalTypes / retrievalTypes filters)
//   GET events/{id}/measures             an event scheme's measures (same filters)
//   GET measures/{id}/data?start=&end=   a Tag's values inside [start, end], oldest first
// Append() adds a value to a Tag, as InfoHub records one.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Selravo.Stubs.Connect;

public sealed record InfoHubFolderData(int Id, string Name, int? ParentId = null);

public sealed record InfoHubMetricData(int Id, string Name, int FolderId);

public sealed record InfoHubEventSchemeData(int Id, string Name, int FolderId);

public sealed record InfoHubMeasureData(int Id, string Name, string IntervalType, string RetrievalType,
    string? Unit = null, int? MetricId = null, int? EventSchemeId = null, string? Description = null);

public sealed record InfoHubValueData(DateTimeOffset Timestamp, double? Value, int Quality);

public sealed class InfoHubData
{
    public string ServerKeyToken { get; set; } = "";
    public List<InfoHubFolderData> Folders { get; set; } = new();
    public List<InfoHubMetricData> Metrics { get; set; } = new();
    public List<InfoHubEventSchemeData> EventSchemes { get; set; } = new();
    public List<InfoHubMeasureData> Measures { get; set; } = new();
    public Dictionary<int, List<InfoHubValueData>> TagData { get; set; } = new();
}

public sealed class InfoHubStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly InfoHubData _data;
    private readonly object _lock = new();
    private WebApplication? _app;
    private int _dataReads;

    private InfoHubStandIn(InfoHubData data) => _data = data;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>How many Tag data reads were answered so far.</summary>
    public int DataReads => Volatile.Read(ref _dataReads);

    public static async Task<InfoHubStandIn> StartAsync(InfoHubData data, int port = 0)
    {
        var standIn = new InfoHubStandIn(data);
        var app = LoopbackHost.CreateBuilder(port, HttpProtocols.Http1AndHttp2).Build();
        standIn.Map(app);
        standIn._app = app;
        standIn.BaseAddress = await LoopbackHost.StartAsync(app).ConfigureAwait(false);
        return standIn;
    }

    public void Append(int tagId, InfoHubValueData value)
    {
        lock (_lock)
        {
            if (!_data.TagData.TryGetValue(tagId, out var list))
                _data.TagData[tagId] = list = new List<InfoHubValueData>();
            list.Add(value);
        }
    }

    private void Map(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            if (http.Request.Headers.Authorization.ToString() != "Bearer " + _data.ServerKeyToken)
            {
                http.Response.StatusCode = 401;
                return;
            }
            await next(http);
        });

        var api = app.MapGroup("/api/v2");
        api.MapGet("/folders", () => List(_data.Folders.Where(f => f.ParentId is null).Select(f => new { f.Id, f.Name })));
        api.MapGet("/folders/{id:int}/folders", (int id) => List(_data.Folders.Where(f => f.ParentId == id).Select(f => new { f.Id, f.Name })));
        api.MapGet("/folders/{id:int}/metrics", (int id) => List(_data.Metrics.Where(m => m.FolderId == id).Select(m => new { m.Id, m.Name })));
        api.MapGet("/folders/{id:int}/events", (int id) => List(_data.EventSchemes.Where(e => e.FolderId == id).Select(e => new { e.Id, e.Name })));
        api.MapGet("/metrics/{id:int}/measures", (int id, string? intervalTypes, string? retrievalTypes) =>
            List(Measures(_data.Measures.Where(m => m.MetricId == id), intervalTypes, retrievalTypes)));
        api.MapGet("/events/{id:int}/measures", (int id, string? intervalTypes, string? retrievalTypes) =>
            List(Measures(_data.Measures.Where(m => m.EventSchemeId == id), intervalTypes, retrievalTypes)));
        api.MapGet("/measures/{id:int}/data", (int id, DateTimeOffset start, DateTimeOffset end) =>
        {
            Interlocked.Increment(ref _dataReads);
            List<InfoHubValueData> values;
            lock (_lock)
            {
                values = _data.TagData.TryGetValue(id, out var list)
                    ? list.Where(v => v.Timestamp >= start && v.Timestamp <= end).OrderBy(v => v.Timestamp).ToList()
                    : new List<InfoHubValueData>();
            }
            return List(values);
        });
    }

    private static IEnumerable<object> Measures(IEnumerable<InfoHubMeasureData> measures, string? intervalTypes, string? retrievalTypes)
    {
        var intervals = Split(intervalTypes);
        var retrievals = Split(retrievalTypes);
        return measures
            .Where(m => intervals is null || intervals.Contains(m.IntervalType))
            .Where(m => retrievals is null || retrievals.Contains(m.RetrievalType))
            .Select(m => new { m.Id, m.Name, m.IntervalType, m.RetrievalType, m.Unit, m.Description });
    }

    private static HashSet<string>? Split(string? list) =>
        string.IsNullOrEmpty(list) ? null : list.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static IResult List<T>(IEnumerable<T> items) => Results.Json(items.ToList(), Json);

    public async ValueTask DisposeAsync()
    {
        // Idempotent: a test may stop the server early to see the connector fail.
        if (Interlocked.Exchange(ref _app, null) is { } app)
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }
}
