// Stand-in for PI Web API, as the PI System connector (015, PiWebApiHttpClient) calls it. With a
// Username in its data it asks for HTTP Basic with that user and password (else 401). It answers
// from the data it is given, in PI Web API's PascalCase shapes:
//   GET  system                                   { ProductVersion }
//   GET  dataservers                              { Items: [ data server ] }
//   GET  dataservers/{webId}/points?nameFilter=   { Items: [ point ] }, nameFilter a * / ? glob on Name
//   GET  points?path=                             the point at that path (404 when none)
//   GET  streams/{webId}/recorded?startTime=&endTime=&maxCount=   { Items: [ value ] } inside the window
//   POST streams/{webId}/updates                  registers for stream updates: { LatestMarker }
//   GET  streams/updates/{marker}                 { Events: values recorded since the marker, LatestMarker }
// A marker the server does not know (or let expire, ExpireMarkers()) is answered 404 naming it.
// Record() adds a value to a point, as PI records one.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Selravo.Stubs.Connect;

public sealed record PiDataServerData(string WebId, string Name);

public sealed record PiPointData(string WebId, string Name, string Path, string Descriptor = "", string EngineeringUnits = "", string? DataServerWebId = null);

public sealed record PiValueData(string Timestamp, object? Value, bool Good = true, bool Questionable = false, bool Substituted = false);

public sealed class PiWebApiData
{
    public string ProductVersion { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public List<PiDataServerData> DataServers { get; set; } = new();
    public List<PiPointData> Points { get; set; } = new();
    public Dictionary<string, List<PiValueData>> Recorded { get; set; } = new(StringComparer.Ordinal);
}

public sealed class PiWebApiStandIn : IAsyncDisposable
{
    // PI Web API writes its members in PascalCase.
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    private readonly PiWebApiData _data;
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, (string WebId, int Seen)> _markers = new(StringComparer.Ordinal);
    private WebApplication? _app;

    private PiWebApiStandIn(PiWebApiData data) => _data = data;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>How many stream-updates registrations were answered so far.</summary>
    public int Registrations { get; private set; }

    public static async Task<PiWebApiStandIn> StartAsync(PiWebApiData data, int port = 0)
    {
        var standIn = new PiWebApiStandIn(data);
        var app = LoopbackHost.CreateBuilder(port, HttpProtocols.Http1AndHttp2).Build();
        standIn.Map(app);
        standIn._app = app;
        standIn.BaseAddress = await LoopbackHost.StartAsync(app).ConfigureAwait(false);
        return standIn;
    }

    public void Record(string webId, PiValueData value)
    {
        lock (_lock)
        {
            if (!_data.Recorded.TryGetValue(webId, out var list))
                _data.Recorded[webId] = list = new List<PiValueData>();
            list.Add(value);
        }
    }

    /// <summary>Forgets every marker handed out, as PI does once they expire.</summary>
    public void ExpireMarkers() => _markers.Clear();

    private void Map(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            if (_data.Username is not null)
            {
                var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_data.Username}:{_data.Password}"));
                if (http.Request.Headers.Authorization.ToString() != expected)
                {
                    http.Response.StatusCode = 401;
                    await http.Response.WriteAsJsonAsync(new { Errors = new[] { "Authorization has been denied for this request." } }, Json);
                    return;
                }
            }
            await next(http);
        });

        app.MapGet("/system", () => Results.Json(new { ProductTitle = "PI Web API", _data.ProductVersion }, Json));
        app.MapGet("/dataservers", () => Results.Json(new
        {
            Items = _data.DataServers.Select(s => new { s.WebId, s.Name, Path = @"\\" + s.Name }),
        }, Json));
        app.MapGet("/dataservers/{webId}/points", (string webId, string? nameFilter, int? maxCount) =>
        {
            if (_data.DataServers.All(s => s.WebId != webId))
                return NotFound($"Unknown data server '{webId}'.");
            var glob = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(nameFilter) ? "*" : nameFilter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var points = _data.Points
                .Where(p => (p.DataServerWebId ?? _data.DataServers[0].WebId) == webId && glob.IsMatch(p.Name))
                .Take(maxCount ?? 1000)
                .Select(Point);
            return Results.Json(new { Items = points }, Json);
        });
        app.MapGet("/points", (string path) =>
        {
            var point = _data.Points.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
            return point is null ? NotFound($"Point '{path}' was not found.") : Results.Json(Point(point), Json);
        });
        app.MapGet("/streams/{webId}/recorded", (string webId, string? startTime, string? endTime, int? maxCount) =>
        {
            if (_data.Points.All(p => p.WebId != webId))
                return NotFound($"Unknown stream '{webId}'.");
            var start = Parse(startTime) ?? DateTimeOffset.MinValue;
            var end = Parse(endTime) ?? DateTimeOffset.MaxValue;
            var items = ValuesOf(webId).Where(v => Parse(v.Timestamp) is { } t && t >= start && t <= end)
                .OrderBy(v => Parse(v.Timestamp)).Take(maxCount ?? 1000);
            return Results.Json(new { Items = items }, Json);
        });
        app.MapPost("/streams/{webId}/updates", (string webId) =>
        {
            if (_data.Points.All(p => p.WebId != webId))
                return NotFound($"Unknown stream '{webId}'.");
            lock (_lock) Registrations++;
            var marker = NewMarker(webId, ValuesOf(webId).Count);
            return Results.Json(new { Source = webId, Status = "Succeeded", LatestMarker = marker }, Json, statusCode: 202);
        });
        app.MapGet("/streams/updates/{marker}", (string marker) =>
        {
            if (!_markers.TryRemove(marker, out var state))
                return NotFound($"The marker '{marker}' is not known or has expired.");
            var values = ValuesOf(state.WebId);
            var events = values.Skip(state.Seen).ToList();
            var next = NewMarker(state.WebId, values.Count);
            return Results.Json(new { Source = state.WebId, Status = "Succeeded", Events = events, LatestMarker = next }, Json);
        });
    }

    private string NewMarker(string webId, int seen)
    {
        var marker = Guid.NewGuid().ToString("N");
        _markers[marker] = (webId, seen);
        return marker;
    }

    private static object Point(PiPointData p) => new { p.WebId, p.Name, p.Path, p.Descriptor, p.EngineeringUnits };

    private List<PiValueData> ValuesOf(string webId)
    {
        lock (_lock)
            return _data.Recorded.TryGetValue(webId, out var list) ? list.ToList() : new List<PiValueData>();
    }

    private static IResult NotFound(string message) => Results.Json(new { Errors = new[] { message } }, Json, statusCode: 404);

    private static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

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
