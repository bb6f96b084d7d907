using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

public sealed partial class GageProxyService
{
    /// <summary>
    /// Relays a streaming call as Server-Sent Events, frame by frame in wire order. A provider
    /// that fails before its first frame reaches the caller may fall back to the next one; once a
    /// frame was sent the response belongs to that provider. The stream completed cleanly when the
    /// upstream's normal completion marker came through (Anthropic <c>message_stop</c>, OpenAI
    /// <c>[DONE]</c>).
    /// </summary>
    private static async Task<RelayResult> RelayStreamingAsync(
        HttpContext ctx, JsonNode node, IReadOnlyList<GageModelResolution> attempts,
        string handle, (UsageScope Scope, string Id, ResolvedPolicy Policy)[] layers,
        GageCounterManager counters, IGageUpstream upstream, ILogger logger,
        JsonNode? originalThinking, JsonNode? originalOutputConfig
        )
    {
        var charges = new List<UsageCharge>();
        var usage   = new GageUsageAccumulator( attempts[0].Provider.Wire );
        var relayed = new StringBuilder();

        double outputTokens = 0;
        int    status       = StatusCodes.Status200OK;
        bool   started      = false;
        bool   completed    = false;

        GageUpstreamException? failure = null;

        using var upstreamCts = CancellationTokenSource.CreateLinkedTokenSource( ctx.RequestAborted );

        for (int attempt = 0; attempt < attempts.Count && !started; attempt++)
        {
            var target = attempts[attempt];

            node["model"] = target.Model.RealModelId;
            GageThinkingShape.Correct( node, target.Provider.Wire, target.Model.RealModelId, originalThinking, originalOutputConfig );

            usage = new GageUsageAccumulator( target.Provider.Wire );

            try
            {
                await foreach (var chunk in upstream.StreamAsync(
                                   new GageUpstreamRequest( target.Provider, target.Model.RealModelId, node.ToJsonString() ),
                                   upstreamCts.Token ))
                {
                    if (!started)
                    {
                        ctx.Response.StatusCode  = StatusCodes.Status200OK;
                        ctx.Response.ContentType = "text/event-stream";
                        ctx.Response.Headers.CacheControl = "no-cache";
                        started = true;
                    }

                    usage.ObserveChunk( chunk.EventName ?? string.Empty, chunk.Data );
                    relayed.Append( chunk.Data );

                    if (chunk.EventName == "message_stop" || chunk.Data.Trim() == "[DONE]")
                        completed = true;

                    // Frames are joined back together with blank-line separators for the caller.
                    var frame = chunk.EventName is { Length: > 0 } eventName
                        ? $"event: {eventName}\ndata: {chunk.Data}\n\n"
                        : $"data: {chunk.Data}\n\n";

                    await ctx.Response.WriteAsync( frame, ctx.RequestAborted );
                    await ctx.Response.Body.FlushAsync( ctx.RequestAborted );
                }

                // An upstream that ends without any frame has still answered.
                started = true;
            }
            catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
            {
                status = StatusClientClosedRequest;

                logger.LogDebug( "Gage proxy streaming relay for handle '{Handle}' aborted by the client.", handle );

                break;
            }
            catch (GageUpstreamException ex)
            {
                failure = ex;

                if (started)
                {
                    // Part of the response already reached the caller: no fallback is possible.
                    logger.LogWarning(
                        ex,
                        "Gage upstream stream from '{Provider}' broke off for handle '{Handle}'.",
                        target.Provider.Id, handle
                        );

                    break;
                }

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

        if (!started && failure is not null && !ctx.RequestAborted.IsCancellationRequested)
        {
            status = failure.StatusCode ?? StatusCodes.Status502BadGateway;

            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsync( $"Upstream error: {failure.Message}", ctx.RequestAborted );
        }

        if (started)
        {
            // What was relayed is charged: the upstream's reported output when it came through,
            // else the estimate from the frames sent.
            outputTokens = usage.OutputTokensOrNull ?? EstimateTokens( relayed.ToString() );
            charges.AddRange( counters.Charge( layers, outputTokens, DateTime.UtcNow ).Charges );
        }

        return new RelayResult( outputTokens, status, charges, usage, completed );
    }
}
