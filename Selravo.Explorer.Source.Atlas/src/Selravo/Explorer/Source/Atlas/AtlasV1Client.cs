/*
 * Reads an Atlas server's /api/v1 HTTP API and maps its JSON into the explorer's world, type,
 * instance, relationship and measure records. Most public methods build a route under a
 * branch/domain prefix and fetch through GetJsonAsync or PostJsonAsync. Those helpers log failures
 * and return null, and the callers turn null into an empty list or null. Entries missing a
 * required identifier are dropped. Instance listing pages through results until an empty or short
 * page, the reported total, or a page cap. One HttpClient, built at construction, serves every
 * call and is disposed by DisposeAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Client for Atlas's versioned <c>/api/v1</c> API. Authentication runs through
/// <see cref="PulseClientCredentialsHandler"/>, which sits in front of the HTTP handler.
/// Every call except the connectivity probe is scoped to one world (branch + domain).
/// Auth + HTTP plumbing lives in the isolated static <see cref="BuildHttpClient"/> seam.
/// </summary>
internal sealed class AtlasV1Client : IAtlasApiClient, IAsyncDisposable
{
    /// <summary>
    /// Sent as pageSize and also used to spot the last page: a page with fewer items than this ends
    /// the loop in ListInstancesAsync.
    /// </summary>
    private const int InstancePageSize = 500;
    /// <summary>
    /// Bounds the paging loop even when the server keeps returning full pages with no usable
    /// TotalCount.
    /// </summary>
    private const int MaxInstancePages = 1000; // caps a type at 500K instances.
    /// <summary>
    /// Web defaults give camelCase, case-insensitive binding, so JSON like elementId fills the
    /// ElementId properties of the DTOs below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger _logger;

    /// <summary>
    /// Builds the HttpClient from the connection details. The internal overload instead takes any
    /// preconfigured client; either way this instance disposes it in DisposeAsync.
    /// </summary>
    public AtlasV1Client(AtlasSourceDetails details, PulseClientCredentialsHandler authHandler, ILogger logger)
        : this(BuildHttpClient(details, authHandler), logger)
    {
    }

    internal AtlasV1Client(HttpClient http, ILogger logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// The isolated auth + HTTP-client seam. <c>PulseClientCredentialsHandler</c> is the
    /// credentials DelegatingHandler; a plain <see cref="HttpClientHandler"/> is chained behind it
    /// when it has no inner handler yet.
    /// </summary>
    private static HttpClient BuildHttpClient(AtlasSourceDetails details, PulseClientCredentialsHandler authHandler)
    {
        var scheme = details.UseTls ? "https" : "http";
        var baseUrl = new Uri($"{scheme}://{details.Host}:{details.Port}");
        // An auth handler already chained to another handler keeps it; only a bare one gets a
        // default HttpClientHandler.
        if (authHandler.InnerHandler is null)
        {
            authHandler.InnerHandler = new HttpClientHandler();
        }

        // With disposeHandler false, disposing this client leaves authHandler and its inner
        // handler undisposed, so their owner must release them.
        return new HttpClient(authHandler, disposeHandler: false) { BaseAddress = baseUrl };
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // The worlds list proves the base URL + auth together; a failure status throws.
        using var resp = await _http.GetAsync("/api/v1/worlds", ct).ConfigureAwait(false);
        // This bypasses GetJsonAsync, so a failure status or network error reaches the caller as
        // an exception instead of becoming null.
        resp.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<AtlasWorld>> ListCompiledWorldsAsync(CancellationToken ct)
    {
        var dto = await GetJsonAsync<WorldsResponseDto>("/api/v1/worlds", ct).ConfigureAwait(false);
        // A failed request or missing Items gives an empty list. Worlds lacking either branch or
        // domain are skipped.
        return dto?.Items?.Where(w => !string.IsNullOrEmpty(w.Branch) && !string.IsNullOrEmpty(w.Domain))
                   .Select(w => new AtlasWorld(w.Branch!, w.Domain!))
                   .ToList() ?? [];
    }

    public async Task<IReadOnlyList<AtlasType>> ListEntityTypesAsync(string branch, string domain, CancellationToken ct)
    {
        var dto = await GetJsonAsync<List<EntityTypeDto>>(World(branch, domain) + "/entity-types", ct).ConfigureAwait(false);
        if (dto is null)
        {
            return [];
        }

        // Types without a URI are dropped. A missing label falls back to the URI's local name
        // through LabelOrLocalName.
        return dto.Where(d => !string.IsNullOrEmpty(d.Uri))
                  .Select(d => new AtlasType(d.Uri!, LabelOrLocalName(d.Label, d.Uri!), d.ParentType))
                  .ToList();
    }

    public async Task<IReadOnlyList<AtlasInstance>> ListInstancesAsync(string branch, string domain, string? typeUri, bool roots, CancellationToken ct)
    {
        var instances = new List<AtlasInstance>();
        // Pages are 1-based. Example with TotalCount 1200: pages 1 and 2 bring 1000 items, and
        // page 3 brings 200, reaching the total. Without TotalCount, the 200-item short page also
        // stops the loop.
        for (var page = 1; page <= MaxInstancePages; page++)
        {
            var route = InstancesRoute(branch, domain, typeUri, roots, page);
            var dto = await GetJsonAsync<InstancesResponseDto>(route, ct).ConfigureAwait(false);
            var items = dto?.Items;
            // A failed request on a later page returns null here and ends the loop, so the caller
            // gets the pages already collected rather than an error.
            if (items is null || items.Count == 0)
            {
                break;
            }

            foreach (var i in items)
            {
                if (!string.IsNullOrEmpty(i.ElementId))
                {
                    // Instances without an ElementId are skipped, and a missing TypeUri becomes an
                    // empty string.
                    instances.Add(new AtlasInstance(i.ElementId!, i.TypeUri ?? "", LabelOrLocalName(i.Label, i.ElementId!)));
                }
            }

            // Stop on: explicit TotalCount hit, short page, or page cap.
            if (dto?.TotalCount is int total && instances.Count >= total)
            {
                break;
            }

            // instances.Count counts only kept items, so skipped entries can keep it below
            // TotalCount. This short-page check then ends the loop instead.
            if (items.Count < InstancePageSize)
            {
                break;
            }
        }

        return instances;
    }

    public async Task<AtlasInstance?> GetInstanceAsync(string branch, string domain, string instanceElementId, CancellationToken ct)
    {
        // The element id is percent-escaped so that ids containing '/' or '?' stay a single path
        // segment.
        var route = $"{World(branch, domain)}/instances/{Uri.EscapeDataString(instanceElementId)}";
        var dto = await GetJsonAsync<InstanceDto>(route, ct).ConfigureAwait(false);
        // Null covers a failed request, including a not-found status, which GetFromJsonAsync
        // throws on and GetJsonAsync swallows. It also covers a body without an ElementId.
        return dto is null || string.IsNullOrEmpty(dto.ElementId)
            ? null
            : new AtlasInstance(dto.ElementId!, dto.TypeUri ?? "", LabelOrLocalName(dto.Label, dto.ElementId!));
    }

    public async Task<IReadOnlyList<AtlasRelationship>> ListRelationshipsAsync(string branch, string domain, string instanceElementId, CancellationToken ct)
    {
        // Outgoing edges only.
        var route = $"{World(branch, domain)}/instances/{Uri.EscapeDataString(instanceElementId)}/relationships?direction=outgoing";
        var dto = await GetJsonAsync<RelationshipsResponseDto>(route, ct).ConfigureAwait(false);
        // SourceElementId and Direction are deserialized but not read. Only the type URI and
        // target id are kept.
        return dto?.Items?
            .Where(e => !string.IsNullOrEmpty(e.RelationshipTypeUri) && !string.IsNullOrEmpty(e.TargetElementId))
            .Select(e => new AtlasRelationship(e.RelationshipTypeUri!, e.TargetElementId!))
            .ToList() ?? [];
    }

    public async Task<IReadOnlyList<AtlasEdgeTarget>> ListEdgeTargetsAsync(string branch, string domain, CancellationToken ct)
    {
        // ONE Cypher call (POST /queries) returns EVERY edge in the world —
        // relationship type + target URI — instead of a per-node GET /relationships walk.
        const string cypher = "MATCH (a)-[r]->(b) RETURN type(r) AS rt, entityUri(b) AS turn";
        // A failed POST returns null, so every failure mode here ends in an empty list.
        var dto = await PostJsonAsync<QueryResultDto>(World(branch, domain) + "/queries", new QueryRequestDto(cypher), ct).ConfigureAwait(false);
        if (dto?.Columns is null || dto.Data is null)
        {
            return [];
        }

        // Columns are found by their alias names rather than by position, so column order in the
        // response does not matter. If either alias is absent, the result is empty.
        var relTypeIx = Array.IndexOf(dto.Columns, "rt");
        var turIx = Array.IndexOf(dto.Columns, "turn");
        if (relTypeIx < 0 || turIx < 0)
        {
            return [];
        }

        var rows = new List<AtlasEdgeTarget>(dto.Data.Count);
        foreach (var row in dto.Data)
        {
            // Rows too short to hold both needed cells are skipped rather than causing an index
            // error.
            if (row is null || row.Length <= Math.Max(relTypeIx, turIx))
            {
                continue;
            }

            // Cells deserialize as object, so they arrive as JsonElement. ToString gives a JSON
            // string's value, and a JSON null cell arrives as null, which skips the row.
            var rt = row[relTypeIx]?.ToString();
            if (string.IsNullOrEmpty(rt))
            {
                continue;
            }

            var tur = row[turIx]?.ToString();
            if (string.IsNullOrEmpty(tur))
            {
                continue;
            }

            rows.Add(new AtlasEdgeTarget(rt, tur));
        }

        return rows;
    }

    public async Task<IReadOnlyList<AtlasRelationshipType>> ListRelationshipTypesAsync(string branch, string domain, CancellationToken ct)
    {
        // Relationship types without a URI are dropped, as in ListEntityTypesAsync.
        var dto = await GetJsonAsync<List<RelationshipTypeDto>>(World(branch, domain) + "/relationship-types", ct).ConfigureAwait(false);
        if (dto is null)
        {
            return [];
        }

        // IsContainment marks the structural tree edges as opposed to cross-reference edges.
        return dto.Where(d => !string.IsNullOrEmpty(d.Uri))
                  .Select(d => new AtlasRelationshipType(d.Uri!, d.IsContainment))
                  .ToList();
    }

    public async Task<IReadOnlyList<AtlasMeasure>> ListPropertiesAsync(string branch, string domain, IReadOnlySet<string> applicableTypeUris, CancellationToken ct)
    {
        var dto = await GetJsonAsync<List<PropertyDto>>(World(branch, domain) + "/properties", ct).ConfigureAwait(false);
        if (dto is null)
        {
            return [];
        }

        // Unlike the other lists, records are passed on unfiltered, even those with a null Uri.
        // AtlasMeasureSelector decides which apply to applicableTypeUris. A compound range is
        // mapped only when the JSON carries one.
        return AtlasMeasureSelector.SelectMeasures(
            dto.Select(d => new AtlasPropertyRecord(
                d.Uri,
                d.Label,
                d.Range,
                d.IsObjectProperty,
                d.AttachedTypes,
                d.CompoundRange is { } cr ? new AtlasCompoundRange(cr.BaseCompoundUri) : null)),
            applicableTypeUris);
    }

    // ───── route builders ──────────────────────────────────────────────────────────────────

    private static string World(string branch, string domain)
        => $"/api/v1/branches/{Uri.EscapeDataString(branch)}/domains/{Uri.EscapeDataString(domain)}";

    /// <summary>
    /// Example: page 2, roots true and typeUri "urn:x" give
    /// {world}/instances?page=2&amp;pageSize=500&amp;roots=true&amp;type=urn%3Ax. Omitted flags add
    /// no parameter.
    /// </summary>
    private static string InstancesRoute(string branch, string domain, string? typeUri, bool roots, int page)
    {
        var query = new List<string> { $"page={page}", $"pageSize={InstancePageSize}" };
        if (roots)
        {
            query.Add("roots=true");
        }
        if (!string.IsNullOrEmpty(typeUri))
        {
            query.Add("type=" + Uri.EscapeDataString(typeUri));
        }

        return $"{World(branch, domain)}/instances?{string.Join('&', query)}";
    }

    /// <summary>
    /// GET + JSON-deserialize; every failure logs Warning and returns null.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string route, CancellationToken ct)
    {
        // Any exception other than cancellation through ct is logged and turned into null;
        // cancellation through ct propagates to the caller.
        try
        {
            // GetFromJsonAsync throws on a non-success status or unparsable JSON, and both are
            // caught below. An HttpClient timeout also surfaces as a cancellation while ct is not
            // cancelled, so it is logged and returns null too.
            return await _http.GetFromJsonAsync<T>(route, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "AtlasV1Client: GET '{Route}' failed", route);
            return default;
        }
    }

    /// <summary>
    /// Unlike GetJsonAsync, the catch here has no filter, so cancellation through ct is also logged
    /// and returns null instead of propagating.
    /// </summary>
    private async Task<T?> PostJsonAsync<T>(string route, object body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(route, body, JsonOptions, ct).ConfigureAwait(false);
            // Throws on a failure status before the body is read, so an error payload is never
            // parsed as a result.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AtlasV1Client: POST '{Route}' failed", route);
            return default;
        }
    }

    /// <summary>
    /// Whitespace-only labels count as missing and fall back to the local name.
    /// </summary>
    private static string LabelOrLocalName(string? label, string uri)
        => string.IsNullOrWhiteSpace(label) ? AtlasMeasureSelector.LocalName(uri) : label!;

    public ValueTask DisposeAsync()
    {
        // Only the HttpClient is disposed, and the handlers stay with their owner as set in
        // BuildHttpClient.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    // ───── /api/v1 DTOs (private) ──────────────────────────────────────────────────────────

    private sealed class WorldsResponseDto
    {
        public List<WorldDto>? Items { get; set; }
    }

    private sealed class WorldDto
    {
        public string? Branch { get; set; }
        public string? Domain { get; set; }
    }

    private sealed class EntityTypeDto
    {
        public string? Uri { get; set; }
        public string? Label { get; set; }
        public string? ParentType { get; set; }
    }

    /// <summary>
    /// Request body for <c>POST {world}/queries</c>.
    /// </summary>
    private sealed record QueryRequestDto(string Cypher);

    /// <summary>
    /// Row-major result set for <c>POST …/queries</c>:
    /// <c>columns</c> names each cell position; <c>data</c> is one object[] per row.
    /// </summary>
    private sealed class QueryResultDto
    {
        public string[]? Columns { get; set; }
        public List<object[]>? Data { get; set; }
    }

    private sealed class InstancesResponseDto
    {
        public List<InstanceDto>? Items { get; set; }
        /// <summary>
        /// When present, TotalCount lets paging stop once that many instances are kept. Page and
        /// PageSize below are not read.
        /// </summary>
        public int? TotalCount { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }

    private sealed class InstanceDto
    {
        public string? ElementId { get; set; }
        public string? TypeUri { get; set; }
        public string? Label { get; set; }
    }

    private sealed class RelationshipsResponseDto
    {
        public List<RelationshipDto>? Items { get; set; }
    }

    private sealed class RelationshipDto
    {
        public string? RelationshipTypeUri { get; set; }
        public string? SourceElementId { get; set; }
        public string? TargetElementId { get; set; }
        public string? Direction { get; set; }
    }

    private sealed class RelationshipTypeDto
    {
        public string? Uri { get; set; }
        /// <summary>
        /// A missing isContainment property deserializes as false.
        /// </summary>
        public bool IsContainment { get; set; }
    }

    private sealed class PropertyDto
    {
        public string? Uri { get; set; }
        public string? Label { get; set; }
        public string? Range { get; set; }
        public bool IsObjectProperty { get; set; }
        public List<string>? AttachedTypes { get; set; }
        public CompoundRangeDto? CompoundRange { get; set; }
    }

    private sealed class CompoundRangeDto
    {
        public string? BaseCompoundUri { get; set; }
    }
}
