/*
 * Runs a list of chain steps in order, sending one HTTP request per step and collecting the values
 * pulled from each JSON response under that step's name. Each request is built from a context that
 * already holds the values of earlier steps, so later steps can reference them in templates. The
 * returned context carries every step's values. A non-success status or a null body gives that
 * step an empty set and the chain goes on.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Connect.IETF.Http.Config;
using Selravo.Connect.IETF.Http.Http;
using Selravo.Connect.IETF.Http.Steps;

namespace Selravo.Connect.IETF.Http.Chain;

internal sealed class ChainRunner
{
    private readonly HttpClient _http;
    private readonly StepRunner _stepRunner;
    private readonly JsonPathExtractor _extractor;
    private readonly ILogger _logger;

    public ChainRunner(HttpClient http, StepRunner stepRunner, JsonPathExtractor extractor, ILogger logger)
    {
        _http = http;
        _stepRunner = stepRunner;
        _extractor = extractor;
        _logger = logger;
    }

    /// <summary>
    /// Runs a source chain sequentially. Each step may reference earlier steps' extracted
    /// values via the [chain.{stepName}.{key}] template token. Returns a new context with
    /// all values accumulated in the Chain dictionary.
    /// </summary>
    public async Task<TemplateContext> RunAsync(
        IReadOnlyList<ChainStepConfig> steps,
        TemplateContext baseCtx,
        CancellationToken ct)
    {
        // An empty list returns the base context unchanged, without a replaced Chain dictionary.
        if (steps.Count == 0) return baseCtx;

        var chainValues = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(StringComparer.Ordinal);

        foreach (var step in steps)
        {
            // Build context with all chain values collected so far
            var stepCtx = baseCtx.WithChain(chainValues);

            var extracted = await RunStepAsync(step, stepCtx, ct);
            // Keys compare ordinally, so two steps with the same name leave only the later step's
            // values.
            chainValues[step.Name] = extracted;
        }

        return baseCtx.WithChain(chainValues);
    }

    private async Task<IReadOnlyDictionary<string, JsonElement>> RunStepAsync(
        ChainStepConfig step, TemplateContext ctx, CancellationToken ct)
    {
        // An empty parameter dictionary is passed, so only the path and template tokens shape the
        // URL.
        var url = _stepRunner.BuildUrl(step.Path, new Dictionary<string, string>(), ctx);
        using var request = new HttpRequestMessage(new HttpMethod(step.Method.ToUpperInvariant()), url);
        _stepRunner.ApplyHeaders(request, step.Headers, ctx);

        if (step.Body is not null && step.Method != "GET")
            request.Content = StepRunner.BuildContent(step.Body, step.ContentType, ctx);

        using var response = await _http.SendAsync(request, ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Chain step {Step} returned {Status}", step.Name, response.StatusCode);
            return new Dictionary<string, JsonElement>();
        }

        using var json = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);
        // Extract keys whose path finds nothing are left out, so a template token for them
        // resolves to an empty string.
        if (json is null) return new Dictionary<string, JsonElement>();

        var extracted = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (cacheKey, jsonPath) in step.Extract)
        {
            var value = _extractor.ExtractFirst(json.RootElement, jsonPath);
            // Clone is needed because the parsed document is disposed when this method returns,
            // and uncloned elements would point into freed memory.
            if (value.HasValue) extracted[cacheKey] = value.Value.Clone();
        }

        return extracted;
    }
}
