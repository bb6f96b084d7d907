/*
 * Fetches the Gage model catalog from Pulse over HTTP. The constructor fixes the URL once. Each
 * FetchAsync call asks the token provider for a fresh token and sends a GET. It throws on a
 * non-success status, and otherwise reads the JSON body, substituting an empty catalog when the
 * body deserializes to null.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent;

namespace Selravo.Core.Agent.Providers;

public sealed class HttpGageCatalogSource : IGageCatalogSource
{
    private const string Component = "Gage";

    private readonly string _endpoint;
    private readonly HttpClient _httpClient;
    private readonly IGageTokenProvider _tokenProvider;
    private readonly ILogger<HttpGageCatalogSource> _logger;

    public HttpGageCatalogSource(
        string pulseEndpoint,
        HttpClient httpClient,
        IGageTokenProvider tokenProvider,
        ILogger<HttpGageCatalogSource> logger)
    {
        // TrimEnd strips every trailing slash, so a base ending in "/" or "//" still gets exactly
        // one slash before api/gage/models.
        _endpoint = pulseEndpoint.TrimEnd('/') + "/api/gage/models";
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public string Description => _endpoint;

    public async Task<GageModelCatalog> FetchAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);
        var token = await _tokenProvider.GetTokenAsync(ct);
        // A null or empty token does not stop the request; it goes out unauthenticated, and only a
        // warning is logged.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            _logger.LogWarning(
                "{Component} model discovery at {Endpoint} is going out with no bearer token (none could be acquired); expect a 401 from Pulse.",
                Component, _endpoint);
        }

        using var response = await _httpClient.SendAsync(request, ct);
        // Failure statuses surface as HttpRequestException, never as an empty catalog.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<GageModelCatalog>(CatalogJson, ct) ?? GageModelCatalog.Empty;
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and accept camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson = new(JsonSerializerDefaults.Web);
}
