using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Client;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Api;

/// <summary>
/// Live <see cref="IAtlasLookupClient"/>: reads the Atlas server's HTTP API directly (a pure read),
/// authenticating through <see cref="PulseClientCredentialsHandler"/>. Entity types and relationship types are
/// <b>two endpoints</b> (<c>/entity-types</c>, <c>/relationship-types</c>), so <see cref="ListTypesAsync"/>
/// issues one GET per requested kind.
///
/// <para><b>Live base URL:</b> the client is built with a placeholder base address and a first handler,
/// <see cref="LiveBaseAddressHandler"/>, that <b>re-resolves the Atlas server base URL on every request</b>
/// and points the request there, so a host change takes effect without a restart.</para>
/// </summary>
public sealed partial class AtlasLookupClient : IAtlasLookupClient, IAsyncDisposable
{
    /// <summary>
    /// Page size sent to the server. The short-page test in the instance walks depends on the
    /// server honouring it.
    /// </summary>
    internal const int InstancePageSize = 500;
    internal const int InstanceCap = 2000;

    /// <summary>
    /// Web defaults read the camelCase wire names case-insensitively into these PascalCase DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The timeout applies to each request, so a paged walk may take several times this long in
    /// total.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Resolves the live Atlas server base URL per request.
    /// </summary>
    private readonly Func<string?>? _baseUrl;

    private readonly HttpClient _http;
    private readonly ILogger _logger;

    public AtlasLookupClient(
        IOptions<BridgeOptions> options,
        PulseClientCredentialsHandler authHandler,
        ILogger<AtlasLookupClient> logger)
        : this(() => options.Value.AtlasServerBaseUrl, authHandler, logger)
    {
    }

    /// <summary>
    /// Boot-time wiring: resolves the live Atlas server base URL from the <b>injected configuration</b> on
    /// every request (<see cref="BridgeOptions.LiveAtlas"/>), so a host change takes effect without a restart.
    /// </summary>
    public AtlasLookupClient(
        IConfiguration configuration,
        PulseClientCredentialsHandler authHandler,
        ILogger<AtlasLookupClient> logger)
        : this(() => BridgeOptions.BaseUrlOf(BridgeOptions.LiveAtlas(configuration)), authHandler, logger)
    {
    }

    /// <summary>
    /// _baseUrl is assigned after the chained constructor, so the test seam leaves it null.
    /// </summary>
    private AtlasLookupClient(Func<string?> baseUrl, PulseClientCredentialsHandler authHandler, ILogger logger)
        : this(BuildHttpClient(baseUrl, authHandler), logger)
    {
        _baseUrl = baseUrl;
    }

    /// <summary>Test seam: inject an already-built <see cref="HttpClient"/> with its base URL set.</summary>
    internal AtlasLookupClient(HttpClient http, ILogger logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Builds the auth-carrying client for the live path. The handler chain is
    /// <c>HttpClient → LiveBaseAddressHandler → PulseClientCredentialsHandler → HttpClientHandler</c>:
    /// the live base URL is re-derived on <b>each</b> request, and the placeholder base address keeps
    /// <see cref="HttpClient.BaseAddress"/> non-null.
    /// </summary>
    private static HttpClient BuildHttpClient(Func<string?> baseUrl, PulseClientCredentialsHandler authHandler)
    {
        // Ensure the credentials handler has something to delegate to.
        authHandler.InnerHandler ??= new HttpClientHandler();

        HttpMessageHandler chain = new LiveBaseAddressHandler(baseUrl) { InnerHandler = authHandler };
        // The handler chain is not disposed with the client, so the injected credentials handler
        // can outlive it.
        return new HttpClient(chain, disposeHandler: false)
        {
            BaseAddress = new Uri("http://atlas.unset/"),
            Timeout = RequestTimeout,
        };
    }

    private void EnsureConfigured()
    {
        // On the test seam _baseUrl is null and the client's own BaseAddress decides. On the live
        // path the resolver is asked, so a host cleared after construction fails here before any
        // GET.
        if ((_baseUrl is null ? _http.BaseAddress?.ToString() : _baseUrl()) is null)
            throw new AtlasHostNotSetException(BridgeOptions.AtlasHostNotSet);
    }

    public async Task<IReadOnlyList<AtlasLookupWorld>> ListWorldsAsync(CancellationToken ct)
    {
        EnsureConfigured();

        WorldsResponseDto? response = await _http.GetFromJsonAsync<WorldsResponseDto>("/api/v1/worlds", JsonOptions, ct).ConfigureAwait(false);
        // A missing Items list yields an empty result instead of throwing.
        var worlds = response?.Items ?? [];
        return worlds
            .Where(w => !string.IsNullOrEmpty(w.Branch) && !string.IsNullOrEmpty(w.Domain))
            .Select(w => new AtlasLookupWorld(w.Branch!, w.Domain!))
            .ToList();
    }

    public async Task<IReadOnlyList<AtlasLookupType>> ListTypesAsync(string branch, string domain, AtlasLookupTypeKinds kinds, CancellationToken ct)
    {
        EnsureConfigured();

        var result = new List<AtlasLookupType>();

        // Entity and enum types share one endpoint, so asking for both costs a single GET. Each
        // item is then kept only if its own kind was requested.
        if (kinds.HasFlag(AtlasLookupTypeKinds.Entity) || kinds.HasFlag(AtlasLookupTypeKinds.Enum))
        {
            // The kind strings are compared case-sensitively, so any other kind value is dropped.
            List<EntityTypeDto> entityTypes = await GetEntityTypeDtosAsync(branch, domain, ct).ConfigureAwait(false);
            result.AddRange(entityTypes
                .Where(t => !string.IsNullOrEmpty(t.Uri)
                    && ((t.Kind == EntityKind && kinds.HasFlag(AtlasLookupTypeKinds.Entity))
                     || (t.Kind == EnumKind && kinds.HasFlag(AtlasLookupTypeKinds.Enum))))
                .Select(t => new AtlasLookupType(t.Uri, LabelOrLocalName(t.Label, t.Uri), t.IsAbstract, t.Kind)));
        }

        if (kinds.HasFlag(AtlasLookupTypeKinds.Relationship))
        {
            List<RelationshipTypeDto> relationshipTypes = await GetRelationshipTypeDtosAsync(branch, domain, ct).ConfigureAwait(false);
            result.AddRange(relationshipTypes
                .Where(t => !string.IsNullOrEmpty(t.Uri))
                .Select(t => new AtlasLookupType(t.Uri, LabelOrLocalName(t.Label, t.Uri), t.IsAbstract, RelationshipKind)));
        }

        return result;
    }

    /// <summary>Entity and enum types in one GET; the Server returns them in a single collection.</summary>
    private async Task<List<EntityTypeDto>> GetEntityTypeDtosAsync(string branch, string domain, CancellationToken ct)
    {
        List<EntityTypeDto>? types = await _http
            .GetFromJsonAsync<List<EntityTypeDto>>(WorldPath(branch, domain) + "/entity-types", JsonOptions, ct)
            .ConfigureAwait(false);
        return types ?? [];
    }

    private async Task<List<RelationshipTypeDto>> GetRelationshipTypeDtosAsync(string branch, string domain, CancellationToken ct)
    {
        List<RelationshipTypeDto>? types = await _http
            .GetFromJsonAsync<List<RelationshipTypeDto>>(WorldPath(branch, domain) + "/relationship-types", JsonOptions, ct)
            .ConfigureAwait(false);
        return types ?? [];
    }

    public async Task<AtlasLookupInstancesResult> ListInstancesAsync(string branch, string domain, string typeUri, CancellationToken ct)
    {
        EnsureConfigured();

        var items = new List<AtlasLookupInstance>();
        bool truncated = false;
        int? totalCount = null;
        int page = 1;

        while (true)
        {
            // Scope by type rather than scanning the whole domain. A reported totalCount is kept; a page
            // shorter than the page size ends the walk.
            string url = $"{WorldPath(branch, domain)}/instances?type={Uri.EscapeDataString(typeUri)}&page={page}&pageSize={InstancePageSize}";
            InstancesResponseDto? response = await _http
                .GetFromJsonAsync<InstancesResponseDto>(url, JsonOptions, ct)
                .ConfigureAwait(false);

            List<InstanceDto> pageItems = response?.Items ?? [];
            // The most recent non-null totalCount wins. Pages that omit it keep the earlier value.
            if (response?.TotalCount is int count) totalCount = count;

            foreach (InstanceDto dto in pageItems)
            {
                // Items without an element id are skipped and do not count toward the cap.
                if (string.IsNullOrEmpty(dto.ElementId)) continue;
                // Checked before adding, so the list never grows past InstanceCap. Hitting the cap
                // in the middle of a page marks the result truncated, and the rest of that page is
                // dropped.
                if (items.Count >= InstanceCap)
                {
                    truncated = true;
                    break;
                }
                items.Add(new AtlasLookupInstance(dto.ElementId, LabelOrLocalName(dto.Label, dto.ElementId), dto.TypeUri ?? string.Empty));
            }

            // This check also catches a cap reached exactly on a page's last item. That stops the
            // walk before another GET whose items could never be added. It may flag truncation
            // even when the server has no more items.
            if (items.Count >= InstanceCap)
            {
                truncated = true;
                break;
            }
            // A short or empty page is taken as the last one, so a server that ignores pageSize
            // and returns fewer items ends the walk early. A null response counts as an empty
            // page.
            if (pageItems.Count == 0 || pageItems.Count < InstancePageSize) break;
            page++;
        }

        // With no reported totalCount the total is the number collected. A server total above that
        // marks the result truncated, even when the cap was never reached.
        int total = totalCount ?? items.Count;
        if (total > items.Count) truncated = true;
        return new AtlasLookupInstancesResult(items, total, truncated);
    }

    public async Task<AtlasLookupInstance?> GetInstanceAsync(string branch, string domain, string instanceUri, CancellationToken ct)
    {
        EnsureConfigured();

        // Walk the same paged list as ListInstancesAsync until the matching element id appears.
        // Bounded by the same caps the list uses.
        int page = 1;
        while (true)
        {
            // Full-domain walk (no type filter) — by-ID resolution needs the element wherever it lives.
            string url = $"{WorldPath(branch, domain)}/instances?page={page}&pageSize={InstancePageSize}";
            InstancesResponseDto? response = await _http
                .GetFromJsonAsync<InstancesResponseDto>(url, JsonOptions, ct)
                .ConfigureAwait(false);

            List<InstanceDto> pageItems = response?.Items ?? [];
            // Ordinal match, so ids differing only in case are different instances.
            InstanceDto? match = pageItems.FirstOrDefault(i => !string.IsNullOrEmpty(i.ElementId) && string.Equals(i.ElementId, instanceUri, StringComparison.Ordinal));
            if (match is not null)
                return new AtlasLookupInstance(match.ElementId!, LabelOrLocalName(match.Label, match.ElementId!), match.TypeUri ?? string.Empty);

            if (pageItems.Count == 0 || pageItems.Count < InstancePageSize) return null;
            // Stops after the page that reaches the list cap: with 500 per page and a cap of 2000,
            // page 4 is the last one fetched. An id beyond the first 2000 elements is reported as
            // not found.
            if (page * InstancePageSize >= InstanceCap) return null;
            page++;
        }
    }

    private async Task<List<PropertyDto>> GetPropertyDtosAsync(string branch, string domain, CancellationToken ct)
    {
        List<PropertyDto>? properties = await _http
            .GetFromJsonAsync<List<PropertyDto>>(WorldPath(branch, domain) + "/properties", JsonOptions, ct)
            .ConfigureAwait(false);
        return properties ?? [];
    }

    public async Task<IReadOnlyList<AtlasLookupProperty>> ListAllPropertiesAsync(string branch, string domain, CancellationToken ct)
    {
        EnsureConfigured();

        List<PropertyDto> properties = await GetPropertyDtosAsync(branch, domain, ct).ConfigureAwait(false);
        return properties
            .Where(p => !string.IsNullOrEmpty(p.Uri))
            .Select(p => new AtlasLookupProperty(p.Uri, LabelOrLocalName(p.Label, p.Uri)))
            .ToList();
    }

    public async Task<AtlasLookupInstance?> GetInstanceByIdAsync(string branch, string domain, string instanceUri, CancellationToken ct)
    {
        EnsureConfigured();

        // One GET on the by-ID route; a 404 means no such instance.
        string url = WorldPath(branch, domain) + "/instances/" + Uri.EscapeDataString(instanceUri);
        using HttpResponseMessage response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A 404 means no instance and is not an error. Any other non-success status throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        InstanceDto? dto = await response.Content.ReadFromJsonAsync<InstanceDto>(JsonOptions, ct).ConfigureAwait(false);
        // A body without an element id is treated like a missing instance.
        return string.IsNullOrEmpty(dto?.ElementId) ? null : new AtlasLookupInstance(dto.ElementId, LabelOrLocalName(dto.Label, dto.ElementId), dto.TypeUri ?? string.Empty);
    }

    public async Task<IReadOnlyList<AtlasLookupProperty>> ListPropertiesAsync(string branch, string domain, string typeUri, CancellationToken ct)
    {
        EnsureConfigured();

        // Relationship types are checked first, so a URI present in both collections resolves as a
        // relationship.
        List<RelationshipTypeDto> relTypes = await GetRelationshipTypeDtosAsync(branch, domain, ct).ConfigureAwait(false);

        // Relationship edge: the edge type's own chain (root → its ancestors → itself) names the edge
        // properties, resolved through the world property catalogue.
        if (relTypes.Any(t => string.Equals(t.Uri, typeUri, StringComparison.Ordinal)))
            return await ListRelationshipPropertiesAsync(branch, domain, typeUri, relTypes, ct).ConfigureAwait(false);

        List<EntityTypeDto> entityTypes = await GetEntityTypeDtosAsync(branch, domain, ct).ConfigureAwait(false);
        return await ListEntityPropertiesAsync(branch, domain, typeUri, entityTypes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Entity-like properties: the NodeBase-attached properties first, then the declared
    /// <see cref="EntityTypeDto.Properties"/> along the type's ancestor chain (root → … → the type itself),
    /// unioned by URI in first-seen order. Only subscribable properties are returned.
    /// </summary>
    private async Task<IReadOnlyList<AtlasLookupProperty>> ListEntityPropertiesAsync(
        string branch,
        string domain,
        string typeUri,
        List<EntityTypeDto> types,
        CancellationToken ct)
    {
        // ToDictionary throws on a duplicate URI, so two types sharing a URI fail the whole call.
        var typesByUri = types
            .Where(t => !string.IsNullOrEmpty(t.Uri))
            .ToDictionary(t => t.Uri!, t => t, StringComparer.Ordinal);
        var parentOf = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (EntityTypeDto t in types)
        {
            // Here a repeated URI keeps the last parent seen.
            if (!string.IsNullOrEmpty(t.Uri)) parentOf[t.Uri] = t.ParentType;
        }

        // Keyed by URI so the nodebase base and any declared override of the same property union cleanly:
        // nodebase anchors first, a declared definition then replaces it.
        var byUri = new Dictionary<string, AtlasLookupProperty>(StringComparer.Ordinal);

        // NodeBase properties are inserted first. A declared property with the same URI replaces
        // the entry's label but keeps its original position in the output.
        foreach (AtlasLookupProperty nodebase in await GetNodeBasePropertiesAsync(branch, domain, ct).ConfigureAwait(false))
            byUri[nodebase.Uri] = nodebase;

        foreach (string ancestorOrSelf in AncestorChainRootFirst(typeUri, uri => parentOf.GetValueOrDefault(uri)))
        {
            if (!typesByUri.TryGetValue(ancestorOrSelf, out EntityTypeDto? dto)) continue;
            foreach (PropertyDto p in dto.Properties ?? [])
            {
                if (string.IsNullOrEmpty(p.Uri)) continue;
                // Filtered per declaration. A non-subscribable declaration leaves any NodeBase
                // entry with the same URI in place.
                if (!IsSubscribable(p)) continue;

                // A property declared on an ancestor type counts for the requested type too.
                byUri[p.Uri] = new AtlasLookupProperty(p.Uri, LabelOrLocalName(p.Label, p.Uri));
            }
        }

        return byUri.Values.ToList();
    }

    /// <summary>
    /// All NodeBase-attached, subscribable properties visible in the world: one <c>/properties</c> GET,
    /// filtered client-side to those whose <c>AttachedTypes</c> contain the NodeBase URI.
    /// </summary>
    private async Task<IReadOnlyList<AtlasLookupProperty>> GetNodeBasePropertiesAsync(string branch, string domain, CancellationToken ct)
    {
        const string NodeBaseUri = "urn:atlas:vocab:NodeBase";
        List<PropertyDto> properties = await GetPropertyDtosAsync(branch, domain, ct).ConfigureAwait(false);
        return properties
            .Where(p => !string.IsNullOrEmpty(p.Uri)
                && p.AttachedTypes is not null
                && p.AttachedTypes.Contains(NodeBaseUri))
            .Where(IsSubscribable)
            .Select(p => new AtlasLookupProperty(p.Uri!, LabelOrLocalName(p.Label, p.Uri!)))
            .ToList();
    }

    private async Task<IReadOnlyList<AtlasLookupProperty>> ListRelationshipPropertiesAsync(
        string branch,
        string domain,
        string typeUri,
        List<RelationshipTypeDto> relTypes,
        CancellationToken ct)
    {
        var relByUri = relTypes
            .Where(t => !string.IsNullOrEmpty(t.Uri))
            .ToDictionary(t => t.Uri!, t => t, StringComparer.Ordinal);
        var parentOf = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (RelationshipTypeDto t in relTypes)
        {
            if (!string.IsNullOrEmpty(t.Uri)) parentOf[t.Uri] = t.Parent;
        }

        var propertyUris = new HashSet<string>(StringComparer.Ordinal);
        foreach (string ancestorOrSelf in AncestorChainRootFirst(typeUri, uri => parentOf.GetValueOrDefault(uri)))
        {
            if (relByUri.TryGetValue(ancestorOrSelf, out RelationshipTypeDto? dto)
                && dto.Properties is not null)
            {
                // The set removes repeats across the chain. Output order follows the set's
                // enumeration, not chain order.
                foreach (string p in dto.Properties) if (!string.IsNullOrEmpty(p)) propertyUris.Add(p);
            }
        }

        // Returns without the catalogue GET when the chain names no properties.
        if (propertyUris.Count == 0) return [];

        // Resolve labels through the world property catalogue; URIs missing from it or not subscribable
        // are skipped.
        List<PropertyDto> properties = await GetPropertyDtosAsync(branch, domain, ct).ConfigureAwait(false);
        // Duplicate catalogue URIs throw here as well.
        var byPropUri = properties
            .Where(p => !string.IsNullOrEmpty(p.Uri))
            .ToDictionary(p => p.Uri!, p => p, StringComparer.Ordinal);

        var resolved = new List<AtlasLookupProperty>();
        foreach (string uri in propertyUris)
        {
            if (!byPropUri.TryGetValue(uri, out PropertyDto? dto)) continue;
            if (!IsSubscribable(dto)) continue;
            resolved.Add(new AtlasLookupProperty(uri, LabelOrLocalName(dto.Label, uri)));
        }
        return resolved;
    }

    /// <summary>
    /// Root-first chain ending at <paramref name="typeUri"/>, built by walking parent links up from it until
    /// a type without a parent or a cycle; shared by the entity and relationship branches.
    /// </summary>
    private static List<string> AncestorChainRootFirst(string typeUri, Func<string, string?> parentOf)
    {
        var anchestorsOrSelf = new List<string> { typeUri };
        var visited = new HashSet<string>(StringComparer.Ordinal) { typeUri };
        string current = typeUri;

        while (true)
        {
            string? parent = parentOf(current);
            // Stops at a type with no parent, or at a parent already visited. A cycle such as C →
            // B → C yields [B, C] instead of looping forever.
            if (string.IsNullOrEmpty(parent) || !visited.Add(parent)) break;
            anchestorsOrSelf.Add(parent);
            current = parent;
        }

        // Collected child-first and reversed to root-first, so C → B → A yields [A, B, C].
        // Definitions nearer the requested type are applied last and win.
        anchestorsOrSelf.Reverse();
        return anchestorsOrSelf;
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the client only. The handler chain stays alive because it was built with
        // disposeHandler false.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Branch and domain are escaped so a '/' in either stays inside one path segment.
    /// </summary>
    private static string WorldPath(string branch, string domain) =>
        $"/api/v1/branches/{Uri.EscapeDataString(branch)}/domains/{Uri.EscapeDataString(domain)}";

    private static string LabelOrLocalName(string? label, string uri)
    {
        // Whitespace-only labels count as missing.
        if (!string.IsNullOrWhiteSpace(label)) return label;
        int cut = Math.Max(uri.LastIndexOf(':'), uri.LastIndexOf('/'));
        return cut >= 0 && cut < uri.Length - 1 ? uri[(cut + 1)..] : uri;
    }

    /// <summary>
    /// A property a subscription can stream: a value property. An object property is a link to
    /// another instance and carries no value of its own.
    /// </summary>
    private static bool IsSubscribable(PropertyDto property) => !property.IsObjectProperty;

    const string EntityKind = "entity";
    const string RelationshipKind = "relationship";
    const string EnumKind = "enum";

    /// <summary>
    /// Rewrites each request onto the live-configured Atlas server base URL. The HttpClient's own base
    /// address is only a placeholder: a null-base HttpClient rejects relative URIs, so one is always needed
    /// to compose against.
    /// </summary>
    private sealed class LiveBaseAddressHandler : DelegatingHandler
    {
        private readonly Func<string?> _baseUrl;

        public LiveBaseAddressHandler(Func<string?> baseUrl) => _baseUrl = baseUrl;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string? host = _baseUrl();
            // Checked again per request because the configured value can change between
            // EnsureConfigured and the send.
            if (host is null) throw new AtlasHostNotSetException(BridgeOptions.AtlasHostNotSet);

            Uri? relative = request.RequestUri;
            if (relative is not null)
                request.RequestUri = new Uri(new Uri(host), relative.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    // Wire DTOs for the Server's response shapes (camelCase wire format).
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

        public bool IsAbstract { get; set; }

        public string? Kind { get; set; }

        public List<PropertyDto>? Properties { get; set; }
    }

    private sealed class RelationshipTypeDto
    {
        public string? Uri { get; set; }

        public string? Label { get; set; }

        public string? Parent { get; set; }

        public bool IsAbstract { get; set; }

        public List<string>? Properties { get; set; }
    }

    private sealed class InstancesResponseDto
    {
        public List<InstanceDto>? Items { get; set; }

        public int? TotalCount { get; set; }
    }

    private sealed class InstanceDto
    {
        public string? ElementId { get; set; }

        public string? TypeUri { get; set; }

        public string? Label { get; set; }
    }

    private sealed class PropertyDto
    {
        public string? Uri { get; set; }

        public string? Label { get; set; }

        public bool IsObjectProperty { get; set; }

        public JsonElement? CompoundRange { get; set; }

        public List<string>? AttachedTypes { get; set; }
    }
}
