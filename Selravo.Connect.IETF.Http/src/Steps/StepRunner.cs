using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Connect.IETF.Http.Config;
using Selravo.Connect.IETF.Http.Http;

namespace Selravo.Connect.IETF.Http.Steps;

/// <summary>
/// Executes named steps in dependency order, caches results, handles token expiry timers.
/// Steps are run lazily on first access and then on refresh triggers.
/// </summary>
internal sealed class StepRunner : IAsyncDisposable
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private readonly JsonPathExtractor _extractor;
    private readonly ILogger _logger;
    private readonly List<StepConfig> _steps;
    private readonly Dictionary<string, string> _defaultHeaders;
    private readonly Dictionary<string, string> _defaultQueryParams;
    private readonly RetryConfig _retry;

    // Serialises access to the shared failure/success state below. Never held across an await, so a
    // plain lock (synchronous monitor) is safe and cheap.
    private readonly object _failedGate = new();

    // Steps that have run to completion successfully. A step only lands here after its extraction has
    // either run or been confirmed empty-but-not-erroring; a failure records it in _failed.
    private readonly HashSet<string> _ok = new(StringComparer.Ordinal);

    // Every step that failed its most recent run. Keyed by name so re-running a step replaces its
    // entry rather than piling up stale ones.
    private readonly Dictionary<string, StepFailure> _failed = new(StringComparer.Ordinal);

    /// <summary>The record of a failed run of a step - the exception, and the HTTP status when there was one.</summary>
    internal sealed record StepFailure(Exception Exception, HttpStatusCode? Status);

    // Handles whose due time depends only on the static interval, not on any response. Created at most
    // once per StepRunner - see ScheduleRefreshTimers.
    private readonly List<Timer> _refreshTimers = [];
    private bool _intervalTimersScheduled;
    private bool _disposed;

    // Semaphore to prevent concurrent step execution on the same refresh cycle.
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Separate from _lock: it is held across awaited HTTP I/O, and a stuck endpoint probe holding it
    // would stop ScheduleRefreshTimers() from ever re-arming the refresh timers from the 401 handler.
    private readonly SemaphoreSlim _probeGate = new(1, 1);

    public StepContext Context { get; } = new();

    /// <summary>
    /// The resolved per-request headers - the configured DefaultHeaders plus any Bearer/Basic/ApiKey auth
    /// header. Exposed so GET and POST honor the same headers (e.g. an Accept media type).
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultHeaders => _defaultHeaders;

    /// <summary>
    /// The resolved default query parameters - configured DefaultQueryParams plus an ApiKey auth
    /// parameter. Exposed so GET and POST append default parameters identically.
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultQueryParams => _defaultQueryParams;

    public StepRunner(HttpConnectorConfig config, HttpClient http, JsonPathExtractor extractor, ILogger logger)
    {
        _baseUrl = config.BaseUrl.TrimEnd('/');
        _http = http;
        _extractor = extractor;
        _logger = logger;
        _retry = config.Retry;

        // Inject auth headers / query params into defaults.
        _defaultHeaders = new(config.DefaultHeaders, StringComparer.OrdinalIgnoreCase);
        _defaultQueryParams = new(config.DefaultQueryParams, StringComparer.OrdinalIgnoreCase);

        _steps = BuildSteps(config);
    }

    // ------------------------------------------------------------------
    // Step construction - including auto-generated auth steps
    // ------------------------------------------------------------------

    private List<StepConfig> BuildSteps(HttpConnectorConfig config)
    {
        var steps = new List<StepConfig>();
        var auth = config.Auth;

        // Build default headers / query params from auth config.
        // An auth config that lacks its token URL is treated as never-configured, so no auth
        // headers, parameters or steps are added for it.
        if (auth is { LacksTokenUrl: false })
        {
            switch (auth.Type)
            {
                case "Bearer":
                    _defaultHeaders["Authorization"] = "Bearer " + auth.Token;
                    break;

                case "Basic":
                    var encoded = Convert.ToBase64String(
                        System.Text.Encoding.UTF8.GetBytes($"{auth.Username}:{auth.Password}"));
                    _defaultHeaders["Authorization"] = "Basic " + encoded;
                    break;

                case "ApiKey":
                case "ApiKeyHeader":
                case "ApiKeyQuery":
                    if (auth.Header != null)
                        _defaultHeaders[auth.Header] = auth.Value ?? "";
                    else if (auth.QueryParam != null)
                        _defaultQueryParams[auth.QueryParam] = auth.Value ?? "";
                    break;

                case "OAuth2ClientCredentials":
                    steps.Add(BuildOAuth2Step(auth, new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials",
                        ["client_id"] = auth.ClientId ?? "",
                        ["client_secret"] = auth.ClientSecret ?? "",
                        ["scope"] = auth.Scope ?? ""
                    }, auth.RefreshInterval));
                    _defaultHeaders["Authorization"] = "Bearer [steps.__auth.token]";
                    break;

                case "OAuth2RefreshToken":
                    steps.Add(BuildOAuth2Step(auth, new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["client_id"] = auth.ClientId ?? "",
                        ["client_secret"] = auth.ClientSecret ?? "",
                        ["refresh_token"] = auth.RefreshToken ?? ""
                    }, auth.RefreshInterval));
                    _defaultHeaders["Authorization"] = "Bearer [steps.__auth.token]";
                    break;

                case "OAuth2Password":
                    steps.Add(BuildOAuth2Step(auth, new Dictionary<string, string>
                    {
                        ["grant_type"] = "password",
                        ["client_id"] = auth.ClientId ?? "",
                        ["client_secret"] = auth.ClientSecret ?? "",
                        ["username"] = auth.Username ?? "",
                        ["password"] = auth.Password ?? "",
                        ["scope"] = auth.Scope ?? ""
                    }, auth.RefreshInterval));
                    _defaultHeaders["Authorization"] = "Bearer [steps.__auth.token]";
                    break;
            }
        }

        // Append user-defined steps after the auth step.
        steps.AddRange(TopologicalSort(config.Steps));

        return steps;
    }

    private static StepConfig BuildOAuth2Step(
        AuthConfig auth,
        Dictionary<string, string> body,
        TimeSpan interval)
    {
        return new StepConfig
        {
            Name = "__auth",
            Method = "POST",
            Path = auth.TokenUrl!,
            ContentType = "application/x-www-form-urlencoded",
            Body = body,
            Extract = new Dictionary<string, string>
            {
                ["token"] = "$.access_token",
                ["__expires_in"] = "$.expires_in",
            },
            RefreshInterval = interval,
            RefreshOn = ["Unauthorized", "Expiry"]
        };
    }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    /// <summary>Run all eager steps and schedule refresh timers.</summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await RunAllStepsAsync(ct);
            ScheduleRefreshTimers();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Handle a 401 response - clear the context and re-run all steps.</summary>
    public async Task OnUnauthorizedAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _logger.LogWarning("HTTP 401 received — refreshing all steps");
            CancelTimers();
            Context.Clear();
            await RunAllStepsAsync(ct);
            ScheduleRefreshTimers();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Record that a step ran to completion successfully, freeing any failure it had accrued.</summary>
    private void MarkSucceeded(string stepName)
    {
        lock (_failedGate)
        {
            _failed.Remove(stepName);
            _ok.Add(stepName);
        }
    }

    /// <summary>
    /// A step whose request is idempotent and side-effect free, so re-running it to see whether the
    /// failure has cleared is safe and cannot de-sync source state from sink state. Currently that is
    /// only the reserved auth step (a pure token fetch) and ordinary GET steps; POST/PUT/DELETE steps
    /// may create or change external data, so they are never re-run from the probe path and always
    /// wait for the next natural run.
    /// </summary>
    private static bool IsSafeToRepeat(StepConfig step) =>
        step.Name == "__auth" || string.Equals(step.Method, "GET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first failed step (in declaration order) that remains worth surfacing to the poller, or null
    /// when nothing is outstanding. Declaration order rather than failure order so that, when the
    /// first step matched on a record is what failed, the diagnostic names that step.
    /// </summary>
    internal (StepConfig Step, StepFailure Failure)? FirstOutstandingStep()
    {
        lock (_failedGate)
        {
            foreach (var step in _steps)
            {
                if (_ok.Contains(step.Name) || !IsSafeToRepeat(step))
                    continue;

                return (step, _failed.GetValueOrDefault(step.Name));
            }
        }
        return null;
    }

    /// <summary>
    /// Closes the loop that MarkSucceeded opens. Without this the _failed map is written but nothing
    /// ever consumes it: the diagnostic fires once, and a transient startup failure (DNS, token fetch)
    /// that later heals surfaces nowhere, so the connector sits "running" but empty until it is
    /// restarted.
    ///
    /// Returns the still-outstanding failure after a single re-run, or null when everything now
    /// succeeds. Deliberately NOT gated on the refresh timers having been armed. They are armed by the
    /// first successful InitializeAsync, and in practice the token fetch that never lands in the first
    /// place also throws out of the eager run, so InitializeAsync exits via that throw and the timers
    /// are never armed - which is exactly the case that needs this. Arming/refresh ownership stays
    /// with InitializeAsync and the 401 handler; this only re-attempts runs.
    /// </summary>
    internal async Task<(StepConfig Step, StepFailure Failure)?> RetryOutstandingStepsAsync(CancellationToken ct)
    {
        // Non-blocking. A single step whose network call hangs would otherwise turn every subsequent
        // poll into a hang. Skip the re-run attempt rather than queue behind it.
        //
        // try/finally, not `if (acquired) release`: when `ct` is cancelled, WaitAsync throws
        // OperationCanceledException out of the wait. A release guarded by a flag that cancellation
        // never got to set would strand _probeGate.
        if (!await _probeGate.WaitAsync(TimeSpan.Zero, ct))
            return FirstOutstandingStep();

        try
        {
            foreach (var step in _steps)
            {
                bool alreadyOk;
                lock (_failedGate) { alreadyOk = _ok.Contains(step.Name); }

                if (alreadyOk || !IsSafeToRepeat(step))
                    continue;

                // Not RefreshStepAsync: that waits on _lock, runs under its own 30s token rather than
                // the caller's, and swallows its own failures. A single attempt under the caller's token.
                await RunStepAsync(step, ct, maxAttempts: 1);

                lock (_failedGate)
                {
                    if (!_ok.Contains(step.Name))
                        return (step, _failed.GetValueOrDefault(step.Name));
                }
            }

            ScheduleRefreshTimers();
            return null;
        }
        finally { _probeGate.Release(); }
    }

    /// <summary>
    /// Issues a single GET to the base URL with the connector's default headers and no endpoint
    /// headers, and reports the HTTP status. Used for the exception diagnostic: a 401 means a live
    /// endpoint answered - nothing wedged, nothing stuck.
    /// </summary>
    internal async Task<HttpStatusCode> ProbeBaseUrlAsync(CancellationToken ct)
    {
        var ctx = new TemplateContext { Steps = Context.Snapshot(), Vars = new Dictionary<string, string>() };

        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl("", new Dictionary<string, string>(), ctx));

        ApplyHeaders(request, new Dictionary<string, string>(), ctx);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        return response.StatusCode;
    }

    // ------------------------------------------------------------------
    // Step execution
    // ------------------------------------------------------------------

    private async Task RunAllStepsAsync(CancellationToken ct)
    {
        foreach (var step in _steps)
            await RunStepAsync(step, ct);
    }

    private async Task RunStepAsync(StepConfig step, CancellationToken ct, int? maxAttempts = null)
    {
        var attempts = maxAttempts ?? _retry.MaxAttempts + 1;

        // Refresh snapshot for template resolution each run.
        var ctx = new TemplateContext
        {
            Steps = Context.Snapshot(),
            Vars = new Dictionary<string, string>()
        };

        Exception? lastException = null;
        HttpStatusCode? lastStatus = null;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(_retry.DelaySeconds), ct);
                }

                using var response = await SendAsync(step, ctx, ct);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Step {Step} returned {Status}", step.Name, response.StatusCode);
                    lastStatus = response.StatusCode;
                    lastException = new HttpRequestException(
                        $"Step '{step.Name}' returned {(int)response.StatusCode} {response.StatusCode}",
                        inner: null, statusCode: response.StatusCode);
                    continue;
                }

                using var body = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);

                if (body == null)
                {
                    // A 2xx with no decodable body is a success: don't arm the failure diagnostic
                    // against a step that actually ran.
                    MarkSucceeded(step.Name);
                    return;
                }

                // Extract values into step context
                var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                foreach (var (key, jsonPath) in step.Extract)
                {
                    var el = _extractor.ExtractFirst(body.RootElement, jsonPath);
                    if (el.HasValue)
                        values[key] = el.Value.Clone();
                }

                Context.Set(step.Name, values);

                MarkSucceeded(step.Name);

                // If this step declares an "Expiry" refresh trigger, schedule next run
                if (step.RefreshOn.Contains("Expiry") && values.TryGetValue("__expires_in", out var expiresInEl))
                {
                    ScheduleExpiryRefresh(step, expiresInEl);
                }

                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Step {Step} attempt {Attempt} failed", step.Name, attempt + 1);
                lastException = ex;
            }
        }

        _logger.LogError(lastException, "Step {Step} failed after {Max} attempts", step.Name, attempts);

        // Record the failure rather than logging it once and forgetting. The status, when present, is
        // what lets the diagnostic distinguish "connected, nothing wedged" (401) from a transport-level
        // failure where there was no response at all.
        lock (_failedGate)
        {
            _failed[step.Name] = new StepFailure(lastException!, lastStatus);
            _ok.Remove(step.Name);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(StepConfig step, TemplateContext ctx, CancellationToken ct)
    {
        // Resolve path (template may include [steps.*] refs)
        var resolvedPath = BuildUrl(step.Path, new Dictionary<string, string>(), ctx);

        using var request = new HttpRequestMessage(new HttpMethod(step.Method.ToUpperInvariant()), resolvedPath);
        ApplyHeaders(request, step.Headers, ctx);

        if (step.Body != null && step.Method != "GET")
        {
            request.Content = BuildContent(step.Body, step.ContentType, ctx);
        }

        return await _http.SendAsync(request, ct);
    }

    // ------------------------------------------------------------------
    // URL / header / body building
    // ------------------------------------------------------------------

    internal string BuildUrl(string path, IReadOnlyDictionary<string, string> extraQuery, TemplateContext ctx)
    {
        var resolvedPath = TemplateEngine.Resolve(path, ctx);
        var fullUrl = resolvedPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                      resolvedPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? resolvedPath
            : _baseUrl + "/" + resolvedPath.TrimStart('/');

        fullUrl = TemplateEngine.AppendQueryParams(fullUrl, _defaultQueryParams, ctx);

        if (extraQuery.Count > 0)
            fullUrl = TemplateEngine.AppendQueryParams(fullUrl, extraQuery, ctx);

        return fullUrl;
    }

    internal void ApplyHeaders(
        HttpRequestMessage request,
        Dictionary<string, string> endpointHeaders,
        TemplateContext ctx)
    {
        // Connector defaults first
        foreach (var (key, value) in _defaultHeaders)
        {
            request.Headers.TryAddWithoutValidation(key, TemplateEngine.Resolve(value, ctx));
        }

        // Endpoint-level overrides
        foreach (var (key, value) in endpointHeaders)
        {
            request.Headers.Remove(key);
            request.Headers.TryAddWithoutValidation(key, TemplateEngine.Resolve(value, ctx));
        }
    }

    internal static HttpContent BuildContent(
        Dictionary<string, string> body,
        string contentType,
        TemplateContext ctx)
    {
        if (contentType.Contains("form", StringComparison.OrdinalIgnoreCase))
        {
            return new FormUrlEncodedContent(
                body.Select(kvp => new KeyValuePair<string, string>(
                    kvp.Key, TemplateEngine.Resolve(kvp.Value, ctx))));
        }

        // Default: JSON
        var resolved = TemplateEngine.ResolveBody(body, ctx);
        var json = JsonSerializer.Serialize(resolved);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    // ------------------------------------------------------------------
    // Timer management
    // ------------------------------------------------------------------

    private void ScheduleRefreshTimers()
    {
        lock (_refreshTimers)
        {
            // This is called again after every re-run, so a second call must not stack a second Timer:
            // each one would refresh the same steps and the first handle could never be disposed.
            if (_intervalTimersScheduled || _disposed)
                return;

            _intervalTimersScheduled = true;

            // Only interval-based steps are scheduled here - their due time comes from the static
            // config, so it is known now rather than after the first response.
            // Expiry-based steps are scheduled after first run via ScheduleExpiryRefresh.
            foreach (var step in _steps)
            {
                if (step.RefreshInterval is not TimeSpan interval)
                    continue;

                var captured = step; // capture for closure
                var timer = new Timer(
                    _ => _ = RefreshStepAsync(captured),
                    null,
                    interval,
                    interval);

                _refreshTimers.Add(timer);
            }
        }
    }

    private void ScheduleExpiryRefresh(StepConfig step, JsonElement expiresInEl)
    {
        if (!expiresInEl.TryGetInt32(out var expiresInSecs) || expiresInSecs <= 0)
            return;

        var dueIn = TimeSpan.FromSeconds(Math.Max(expiresInSecs - 60, 10));
        var captured = step;

        lock (_refreshTimers)
        {
            if (_disposed)
                return;

            var timer = new Timer(
                _ => _ = RefreshStepAsync(captured),
                null,
                dueIn,
                Timeout.InfiniteTimeSpan);

            _refreshTimers.Add(timer);
        }
    }

    private async Task RefreshStepAsync(StepConfig step)
    {
        await _lock.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await RunStepAsync(step, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background refresh of step {Step} failed", step.Name);
        }
        finally
        {
            _lock.Release();
        }
    }

    private void CancelTimers()
    {
        lock (_refreshTimers)
        {
            _intervalTimersScheduled = false;
            foreach (var t in _refreshTimers)
                t.Dispose();
            _refreshTimers.Clear();
        }
    }

    // ------------------------------------------------------------------
    // Topological sort for step dependencies
    // ------------------------------------------------------------------

    /// <summary>
    /// Sorts steps so that dependencies are always executed before dependants (DFS topological sort).
    /// </summary>
    private static List<StepConfig> TopologicalSort(List<StepConfig> steps)
    {
        var result = new List<StepConfig>(steps.Count);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var byName = steps.ToDictionary(s => s.Name, StringComparer.Ordinal);

        void Visit(StepConfig step)
        {
            if (!visited.Add(step.Name)) return;
            foreach (var dep in step.DependsOn)
            {
                if (byName.TryGetValue(dep, out var depStep))
                    Visit(depStep);
            }
            result.Add(step);
        }

        foreach (var step in steps)
            Visit(step);

        return result;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        lock (_refreshTimers)
        {
            _disposed = true;
        }

        CancelTimers();
        _lock.Dispose();
        await ValueTask.CompletedTask;
    }
}
