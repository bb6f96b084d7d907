using System.Diagnostics;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Selravo.Core.Metrics;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Services.Metrics;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Gage front door. Forwards aggregator calls to the provider that owns the logical model,
/// rewriting the request <c>model</c> field to the target provider's real model id.
/// </summary>
public sealed partial class GageProxyService
{
    private readonly IPulse                    pulse;
    private readonly GageEnforcer              enforcer;
    private readonly GageCounterManager        counters;
    private readonly IGageUpstream             upstream;
    private readonly GageOptions               options;
    private readonly ILogger<GageProxyService> logger;
    private readonly IUsageTracker?            usage;
    private readonly IMetricSeriesRegistry?    seriesRegistry;

    public GageProxyService(
        IPulse                    pulse,
        GageEnforcer              enforcer,
        GageCounterManager        counters,
        IGageUpstream             upstream,
        GageOptions               options,
        ILogger<GageProxyService> logger,
        IUsageTracker?            usage          = null,
        IMetricSeriesRegistry?    seriesRegistry = null
        )
    {
        this.pulse          = pulse;
        this.enforcer       = enforcer;
        this.counters       = counters;
        this.upstream       = upstream;
        this.options        = options;
        this.logger         = logger;
        this.usage          = usage;
        this.seriesRegistry = seriesRegistry;
    }

    /// <summary>
    /// Client-aborted request: no response body can be delivered and no usage was consumed.
    /// </summary>
    private const int StatusClientClosedRequest = 499;

    /// <summary>
    /// Per-model usage counter + its series registration, so a usage report shows
    /// the model that handled the tokens.
    /// </summary>
    private void TrackModel(string handle)
    {
        if (usage is null || string.IsNullOrEmpty(handle)) return;
        string metric = PulseUsageMetrics.GageRequestsFor(handle);
        usage.Increment(metric, 1);
        seriesRegistry?.Register(new MetricSeries(metric, MetricAggregation.Delta));
    }

    /// <summary>
    /// Outcome of an upstream relay: the output tokens charged, the response status, the
    /// charges applied, the observed usage and whether the response completed cleanly.
    /// </summary>
    private readonly record struct RelayResult(
        double                           OutputTokens,
        int                              Status,
        IReadOnlyList<UsageCharge>       Charges,
        GageUsageAccumulator             Usage,
        bool                             CompletedCleanly
    );

    public async Task ProxyAsync(HttpContext ctx)
    {
        var stopwatch = Stopwatch.StartNew();

        // The authenticated client — same claim the agent API keys on (the token's "sub" where
        // inbound claims are not mapped to the name identifier).
        string clientId = ctx.User.FindFirstValue( ClaimTypes.NameIdentifier ) ?? ctx.User.FindFirstValue( "sub" ) ?? "";

        // Optional end-user identity for per-user access control, honoured only from our own
        // first-party callers: a component authenticating as itself with client_credentials.
        string? userId = ctx.User.IsComponentClient()
            && ctx.Request.Headers["X-Gage-Subject"].ToString() is { Length: > 0 } subject
            && Guid.TryParse( subject, out _ ) ? subject : null;

        using var reader = new StreamReader( ctx.Request.Body );
        string    body   = await reader.ReadToEndAsync( ctx.RequestAborted );

        JsonNode? node = null;
        try { node = JsonNode.Parse( body ); } catch (JsonException) { /* not JSON; rejected below */ }

        string? handle = node?["model"]?.GetValue<string>();

        if (string.IsNullOrEmpty( handle ))
        {
            // No handle, no provider. Fail loud — never guess a default.
            logger.LogWarning( "Gage proxy rejected a call from clientId={ClientId}: request body has no 'model' field.", clientId );
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Response.WriteAsync( "Request must include a 'model' field with a Gage logical-model handle.", ctx.RequestAborted );
            return;
        }

        // A malformed handle (bad provider segment for the versioned catalogue) must be
        // rejected BEFORE any handle reaches the catalogue lookup — otherwise it could alias
        // a legitimate entry or raise an unhandled exception.
        if (!GageModelHandle.TryParse( handle, out var modelHandle ))
        {
            logger.LogWarning(
                "Gage proxy rejected a call from clientId={ClientId}: '{Handle}' is not a valid Gage model handle (expected 'providerId/logicalModelId').",
                clientId, handle );

            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            await ctx.Response.WriteAsync( $"No provider exposes the model handle '{handle}'.", ctx.RequestAborted );

            return;
        }

        var providers = await pulse.GageProviders.GetAllAsync();
        var attempts  = GageFallback.SelectAttempts( providers, modelHandle );

        if (attempts.Count == 0)
        {
            logger.LogWarning(
                "Gage proxy rejected a call from clientId={ClientId}: no configured provider exposes model handle '{Handle}' ({ProviderCount} provider(s) configured).",
                clientId, handle, providers.Count );

            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            await ctx.Response.WriteAsync( $"No provider exposes the model handle '{handle}'.", ctx.RequestAborted );

            return;
        }

        logger.LogDebug(
            "Gage proxy call received: clientId={ClientId} userId={UserId} handle={Handle} frontDoor={FrontDoor}",
            clientId, userId, handle, ctx.Request.Path.Value
            );

        var primary = attempts[0];

        // Pin required defaults without overriding caller intent. max_tokens is mandatory
        // for the Anthropic Messages API; other wires need no default added here.
        if (primary.Provider.Wire == GageWire.Anthropic && node!["max_tokens"] is null)
            node["max_tokens"] = options.AnthropicDefaultMaxTokens;

        // Conversation-sized prompt estimate — provisional for the pre-call reservation and
        // the input charge until the upstream reports its own count (Layer 2).
        double estimatedPrompt = EstimatePromptTokens( body );
        var    now             = DateTime.UtcNow;

        // Layers 3 + 4: pre-call layer authorisation.
        var authorization = await enforcer.AuthorizeAsync( clientId, userId, handle, estimatedPrompt, now );

        if (authorization.Status == GageAuthorizationStatus.Forbidden)
        {
            logger.LogWarning(
                "Gage proxy denied clientId={ClientId} userId={UserId}: model '{Handle}' is not in the caller's allow-list.",
                clientId, userId, handle );

            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            usage?.Increment( "Gage:Forbidden", 1d );
            await ctx.Response.WriteAsync( $"Model '{handle}' is not in the caller's allow-list.", ctx.RequestAborted );

            return;
        }

        if (authorization.Status == GageAuthorizationStatus.Blocked)
        {
            logger.LogWarning(
                "Gage proxy blocked clientId={ClientId} userId={UserId}: rate limit or budget exceeded for '{Handle}' (retry after {RetryAfterSeconds}s).",
                clientId, userId, handle, authorization.RetryAfterSeconds );

            ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            ctx.Response.Headers.RetryAfter = authorization.RetryAfterSeconds.ToString();
            usage?.Increment( "Gage:Blocked", 1d );
            await ctx.Response.WriteAsync( "Rate limit or budget exceeded.", ctx.RequestAborted );

            return;
        }

        bool         streamRequested = node!["stream"] is JsonValue sv && sv.TryGetValue( out bool sb ) && sb;
        var          layers           = authorization.Layers.ToArray();
        JsonNode?    originalThinking = node!["thinking"]?.DeepClone();
        JsonNode?    originalOutputConfig = node!["output_config"]?.DeepClone();

        RelayResult result = streamRequested
            ? await RelayStreamingAsync( ctx, node!, attempts, handle, layers, counters, upstream, logger, originalThinking, originalOutputConfig )
            : await RelayNonStreamingAsync( ctx, node!, attempts, handle, layers, counters, upstream, logger, originalThinking, originalOutputConfig );

        // Four axes, four different truths. Prompt tokens come from the upstream meter when
        // it reported one; otherwise the server estimate stands and the record is marked
        // estimated. Output tokens and the cache buckets are each independent. A relayed
        // stream that did not end with its normal completion marker delivered only part of
        // the response, so its output is the estimate already reserved, with no
        // reconciliation against usage that was never reported.
        long? upstreamPrompt = result.Usage.PromptTokensOrNull;
        long? upstreamOutput = result.CompletedCleanly ? result.Usage.OutputTokensOrNull : null;

        double promptForLog = upstreamPrompt ?? estimatedPrompt;
        double outputForLog = upstreamOutput ?? result.OutputTokens;
        bool   estimated    = !upstreamPrompt.HasValue || !upstreamOutput.HasValue;

        // The call's full charge report: layer authorisation charges plus any correction
        // from upstream-reported usage. Must match what the counters applied exactly.
        var logCharges = new List<UsageCharge>(
            authorization.Charges.Count + result.Charges.Count + 4
            );

        logCharges.AddRange( authorization.Charges );
        logCharges.AddRange( result.Charges );

        if (!estimated)
        {
            // Upstream-reported values correct the pre-call estimate; we never have to act
            // on them mid-stream, so this is a single end-of-call adjustment. The call already
            // happened — a RECONCILIATION refused by a hard limit or capacity cap is the
            // accurate outcome — so the estimate simply stands in the counters.
            double prefight = estimatedPrompt + result.OutputTokens;
            double settled  = promptForLog + outputForLog;
            double delta    = settled - prefight;

            if (delta != 0)
            {
                var corrected = counters.Charge( layers, delta, DateTime.UtcNow );

                if (corrected.IsBlocked)
                    logger.LogDebug(
                        "Gage counter reconciliation of {Delta} tokens for handle {Handle} was refused by a hard limit; counters keep the estimate.",
                        delta, handle );
                else logCharges.AddRange( corrected.Charges );
            }
        }

        logger.LogDebug(
            "Gage proxy call completed: clientId={ClientId} userId={UserId} handle={Handle} status={Status} promptTokens={PromptTokens} outputTokens={OutputTokens} cacheReadTokens={CacheReadTokens} cacheCreationTokens={CacheCreationTokens} estimated={Estimated} completedCleanly={CompletedCleanly} elapsedMs={ElapsedMs}",
            clientId, userId, handle, result.Status, promptForLog, outputForLog,
            result.Usage.CacheReadTokens,
            result.Usage.CacheCreationTokens,
            estimated, result.CompletedCleanly, stopwatch.ElapsedMilliseconds
            );

        await pulse.GageUsageLog.AppendAsync( new UsageLogEntry
        {
            Timestamp           = now,
            ClientId            = clientId,
            UserId              = userId,
            Model               = handle,
            PromptTokens        = (long) promptForLog,
            OutputTokens        = (long) outputForLog,
            CacheReadTokens     = upstreamPrompt.HasValue ? result.Usage.CacheReadTokens : 0L,
            CacheCreationTokens = upstreamPrompt.HasValue ? result.Usage.CacheCreationTokens : 0L,
            Estimated           = estimated,
            Status              = result.Status,
            Charges             = logCharges
        } );

        if (usage is not null)
        {
            usage.Increment( "Gage:Requests", 1 );
            usage.Increment( "Gage:PromptTokens", promptForLog );
            usage.Increment( "Gage:OutputTokens", outputForLog );
            usage.Increment( "Gage Usage", promptForLog + outputForLog );
            TrackModel( handle );
        }
    }

    private static async Task<RelayResult> RelayNonStreamingAsync(
        HttpContext ctx, JsonNode node, IReadOnlyList<GageModelResolution> attempts,
        string handle, (UsageScope Scope, string Id, ResolvedPolicy Policy)[] layers,
        GageCounterManager counters, IGageUpstream upstream, ILogger logger,
        JsonNode? originalThinking, JsonNode? originalOutputConfig
        )
    {
        var charges = new List<UsageCharge>();
        var usage   = new GageUsageAccumulator( attempts[0].Provider.Wire );

        double outputTokens = 0;
        int    status       = StatusCodes.Status200OK;
        bool   completed    = false;

        GageUpstreamException? failure = null;

        using var upstreamCts = CancellationTokenSource.CreateLinkedTokenSource( ctx.RequestAborted );

        for (int attempt = 0; attempt < attempts.Count; attempt++)
        {
            var target = attempts[attempt];

            node["model"] = target.Model.RealModelId;
            GageThinkingShape.Correct( node, target.Provider.Wire, target.Model.RealModelId, originalThinking, originalOutputConfig );

            try
            {
                string json = await upstream.SendAsync(
                    new GageUpstreamRequest( target.Provider, target.Model.RealModelId, node.ToJsonString() ),
                    upstreamCts.Token
                    );

                usage.ObserveBody( json );
                outputTokens = usage.OutputTokensOrNull ?? EstimateTokens( json );
                charges.AddRange( counters.Charge( layers, outputTokens, DateTime.UtcNow ).Charges );

                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync( json, ctx.RequestAborted );

                completed = true;

                break; // success
            }
            catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
            {
                status = StatusClientClosedRequest;

                logger.LogDebug( "Gage proxy non-streaming relay for handle '{Handle}' aborted by the client.", handle );

                break;
            }
            catch (GageUpstreamException ex)
            {
                failure = ex;

                if (!ex.FallbackEligible)
                {
                    logger.LogWarning(
                        ex,
                        "Gage upstream call to '{Provider}' failed terminally for handle '{Handle}'.",
                        target.Provider.Id, handle
                        );

                    break;
                }

                logger.LogWarning(
                    ex,
                    "Gage upstream call to '{Provider}' failed for handle '{Handle}' (attempt {Attempt}/{Total}); {Action}.",
                    target.Provider.Id, handle, attempt + 1, attempts.Count,
                    attempt + 1 < attempts.Count ? "falling back to next provider" : "no further providers to try"
                    );
            }
        }

        if (!completed && failure is not null && !ctx.RequestAborted.IsCancellationRequested)
        {
            status = failure.StatusCode ?? StatusCodes.Status502BadGateway;

            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsync( $"Upstream error: {failure.Message}", ctx.RequestAborted );
        }

        // A non-streaming response is relayed whole (there is no incomplete delivery to
        // detect), so a successful one always carries its normal completion signal.
        return new RelayResult( outputTokens, status, charges, usage, completed );
    }

    /// <summary>Output-token estimate when the upstream does not report usage.</summary>
    private static double EstimateTokens( string text ) => text.Length / 4d;

    /// <summary>Prompt-token estimate from the request body, used until upstream usage arrives (Layer 2).</summary>
    private static double EstimatePromptTokens( string body ) => Math.Max( 1d, EstimateTokens( body ) );
}
