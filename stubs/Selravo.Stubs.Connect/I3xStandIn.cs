// Stand-in for an i3X v1.0 server (REST + Server-Sent Events), as the i3X connector (005,
// I3xHttpClient) calls it. It answers only from the data it is given:
//   GET  /info                    the server's name and versions
//   GET  /objects                 the objects, filtered by typeElementId / namespaceUri
//   POST /objects/history         each element's values inside [startTime, endTime]
//   POST /objects/value           each element's latest value
//   POST /subscriptions           a new subscription id for the client
//   POST /subscriptions/register  adds elements to a subscription
//   POST /subscriptions/stream    SSE, data-only frames: a JSON array of the values published to
//                                 the subscription's elements after the stream opened
// Publish() appends a value to an element's history and sends it to the open streams.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Selravo.Stubs.Connect;

public sealed record I3xObject(string ElementId, string DisplayName, string TypeElementId,
    string? ParentId = null, bool IsComposition = false, string? NamespaceUri = null);

public sealed record I3xValue(object? Value, string Quality, string Timestamp);

public sealed class I3xData
{
    public string ServerName { get; set; } = "i3X stand-in";
    public string ServerVersion { get; set; } = "";
    public string SpecVersion { get; set; } = "1.0";
    public List<I3xObject> Objects { get; set; } = new();
    public Dictionary<string, List<I3xValue>> Values { get; set; } = new(StringComparer.Ordinal);
}

public sealed class I3xStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly I3xData _data;
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> _subscriptions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, (string SubscriptionId, Channel<I3xEntry> Channel)> _streams = new();
    private WebApplication? _app;
    private int _nextSubscription;

    private I3xStandIn(I3xData data) => _data = data;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>How many SSE streams are open now.</summary>
    public int OpenStreams => _streams.Count;

    public static async Task<I3xStandIn> StartAsync(I3xData data, int port = 0)
    {
        var standIn = new I3xStandIn(data);
        var builder = LoopbackHost.CreateBuilder(port, HttpProtocols.Http1AndHttp2);
        var app = builder.Build();
        standIn.Map(app);
        standIn._app = app;
        standIn.BaseAddress = await LoopbackHost.StartAsync(app).ConfigureAwait(false);
        return standIn;
    }

    /// <summary>Appends a value to the element's history and sends it to every stream that registered the element.</summary>
    public void Publish(string elementId, I3xValue value)
    {
        lock (_lock)
        {
            if (!_data.Values.TryGetValue(elementId, out var list))
                _data.Values[elementId] = list = new List<I3xValue>();
            list.Add(value);
        }
        var entry = new I3xEntry(elementId, value.Value, value.Quality, value.Timestamp);
        foreach (var (_, stream) in _streams)
        {
            if (_subscriptions.TryGetValue(stream.SubscriptionId, out var items) && Contains(items, elementId))
                stream.Channel.Writer.TryWrite(entry);
        }
    }

    private bool Contains(HashSet<string> items, string elementId)
    {
        lock (items) return items.Contains(elementId);
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/info", () => Results.Json(new
        {
            success = true,
            result = new { specVersion = _data.SpecVersion, serverName = _data.ServerName, serverVersion = _data.ServerVersion },
        }, Json));

        app.MapGet("/objects", (string? typeElementId, string? namespaceUri) =>
        {
            var objects = _data.Objects
                .Where(o => string.IsNullOrEmpty(typeElementId) || o.TypeElementId == typeElementId)
                .Where(o => string.IsNullOrEmpty(namespaceUri) || o.NamespaceUri == namespaceUri)
                .ToList();
            return Results.Json(new { success = true, result = objects }, Json);
        });

        app.MapPost("/objects/history", (HistoryRequest request) =>
        {
            var start = Parse(request.StartTime) ?? DateTimeOffset.MinValue;
            var end = Parse(request.EndTime) ?? DateTimeOffset.MaxValue;
            var results = request.ElementIds.Select(id =>
            {
                var known = _data.Objects.FirstOrDefault(o => o.ElementId == id);
                if (known is null)
                    return new { success = false, elementId = id, result = (object?)null };
                var values = ValuesOf(id).Where(v => Parse(v.Timestamp) is { } t && t >= start && t <= end).ToList();
                return new { success = true, elementId = id, result = (object?)new { isComposition = known.IsComposition, values } };
            }).ToList();
            return Results.Json(new { success = results.All(r => r.success), results }, Json);
        });

        app.MapPost("/objects/value", (ValueRequest request) =>
        {
            var results = request.ElementIds.Select(id =>
            {
                var known = _data.Objects.FirstOrDefault(o => o.ElementId == id);
                var latest = ValuesOf(id).OrderBy(v => Parse(v.Timestamp)).LastOrDefault();
                if (known is null || latest is null)
                    return new { success = false, elementId = id, result = (object?)null };
                return new
                {
                    success = true, elementId = id,
                    result = (object?)new { isComposition = known.IsComposition, value = latest.Value, quality = latest.Quality, timestamp = latest.Timestamp },
                };
            }).ToList();
            return Results.Json(new { success = results.All(r => r.success), results }, Json);
        });

        app.MapPost("/subscriptions", (CreateSubscriptionRequest request) =>
        {
            var id = "sub-" + Interlocked.Increment(ref _nextSubscription).ToString(CultureInfo.InvariantCulture);
            _subscriptions[id] = new HashSet<string>(StringComparer.Ordinal);
            return Results.Json(new { success = true, result = new { clientId = request.ClientId, subscriptionId = id, displayName = request.DisplayName } }, Json);
        });

        app.MapPost("/subscriptions/register", (RegisterRequest request) =>
        {
            if (!_subscriptions.TryGetValue(request.SubscriptionId, out var items))
                return Results.Json(new { success = false, error = $"Unknown subscription '{request.SubscriptionId}'." }, Json, statusCode: 404);
            lock (items)
            {
                foreach (var id in request.ElementIds)
                    items.Add(id);
            }
            return Results.Json(new
            {
                success = true,
                results = request.ElementIds.Select(id => new { success = true, elementId = id, subscriptionId = request.SubscriptionId }),
            }, Json);
        });

        app.MapPost("/subscriptions/stream", async (HttpContext http, StreamRequest request) =>
        {
            if (!_subscriptions.ContainsKey(request.SubscriptionId))
            {
                http.Response.StatusCode = 404;
                return;
            }
            var key = Guid.NewGuid();
            var channel = Channel.CreateUnbounded<I3xEntry>();
            http.Response.ContentType = "text/event-stream";
            await http.Response.Body.FlushAsync(http.RequestAborted);
            _streams[key] = (request.SubscriptionId, channel);
            try
            {
                await foreach (var entry in channel.Reader.ReadAllAsync(http.RequestAborted))
                {
                    await http.Response.WriteAsync("data: " + JsonSerializer.Serialize(new[] { entry }, Json) + "\n\n", http.RequestAborted);
                    await http.Response.Body.FlushAsync(http.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _streams.TryRemove(key, out _);
            }
        });
    }

    private List<I3xValue> ValuesOf(string elementId)
    {
        lock (_lock)
            return _data.Values.TryGetValue(elementId, out var list) ? list.ToList() : new List<I3xValue>();
    }

    private static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public async ValueTask DisposeAsync()
    {
        foreach (var (_, stream) in _streams)
            stream.Channel.Writer.TryComplete();
        // Idempotent: a test may stop the server early to see the connector fail.
        if (Interlocked.Exchange(ref _app, null) is { } app)
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }

    private sealed record I3xEntry(string ElementId, object? Value, string Quality, string Timestamp);

    private sealed record HistoryRequest(List<string> ElementIds, string? StartTime, string? EndTime, int MaxDepth);

    private sealed record ValueRequest(List<string> ElementIds, int MaxDepth);

    private sealed record CreateSubscriptionRequest(string ClientId, string? DisplayName);

    private sealed record RegisterRequest(string ClientId, string SubscriptionId, List<string> ElementIds, int MaxDepth);

    private sealed record StreamRequest(string ClientId, string SubscriptionId);
}
