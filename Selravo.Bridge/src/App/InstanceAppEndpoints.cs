using Selravo.Bridge.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Selravo.Bridge.Plugins;
using Microsoft.AspNetCore.Routing;
using Selravo.Bridge.Abstractions;
using System.Text.Json.Nodes;
using Selravo.Bridge.Backfill;
using Selravo.Bridge.Presentation.API.DTOs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace Selravo.Bridge.App;

/// <summary>
/// The instance API: reads of the instance projections, the instance-management CRUD, and the backfill and
/// description-resend operations. Reads need <c>UiAccess</c>; the writes mutate the persisted records and need the
/// Selravo administrator role in cluster mode.
/// </summary>
public static class InstanceAppEndpoints
{
    /// <summary>Maps the instance routes onto the Bridge.App route group. Hidden from OpenAPI and auth-gated in
    /// cluster mode.</summary>
    public static RouteGroupBuilder MapInstanceEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // Read routes get the UiAccess policy only in cluster mode. In standalone mode they stay
        // open.
        RouteHandlerBuilder list = group.MapGet("/instances", (InstanceProjector projector) => Results.Ok(projector.ProjectAll()))
            .ExcludeFromDescription();
        if (authEnabled)
            list.RequireAuthorization("UiAccess");
        RouteHandlerBuilder get = group.MapGet("/instances/{id}", (string id, InstanceProjector projector) =>
        {
            EgressInstanceDto? dto = projector.Project(id);
            return dto is null ? Results.NotFound() : Results.Ok(dto);
        }).ExcludeFromDescription();
        if (authEnabled)
            get.RequireAuthorization("UiAccess");
        RouteHandlerBuilder status = group.MapGet("/instances/{id}/status", (string id, InstanceProjector projector) =>
        {
            EgressInstanceStatusDto? dto = projector.ProjectStatus(id);
            return dto is null ? Results.NotFound() : Results.Ok(dto);
        }).ExcludeFromDescription();
        if (authEnabled)
            status.RequireAuthorization("UiAccess");

        // Writes: administrator only in cluster mode, an open call in standalone.
        group.MapPost("/instances", async (CreateInstanceRequest request, BridgeConfigWriter writer, HttpContext ctx, CancellationToken ct) =>
        {
            // Writes check the role inside the handler rather than through an endpoint policy. The
            // denial comes before any validation, so an unauthorised caller learns nothing from a
            // 400.
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            // A null message means the type may be created. Otherwise the refusal is returned
            // before the name is checked.
            string? refusal = PluginTypeRule.ForCreate(request.Type);
            if (refusal is not null)
                return PluginTypeRule.Refusal(refusal);
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest("Name is required.");
            // Settings are passed on as JSON text. Absent settings pass null.
            WriteResult result = await writer.AddInstanceAsync(request.Name, request.Type, request.Description, request.Settings?.ToJsonString(), ct);
            // Kinds not listed here, including any added later, fall through to 400.
            return result.FailureKind switch
            {
                WriteFailureKind.None => TypedResults.Created($"/app/instances/{result.Id}"),
                WriteFailureKind.Conflict => Results.Conflict(result.Message),
                WriteFailureKind.NotFound => Results.NotFound(result.Message),
                _ => Results.BadRequest(result.Message)
            };
        }).ExcludeFromDescription();

        group.MapPut("/instances/{id}", async (string id, UpdateInstanceRecordRequest request, BridgeConfigWriter writer, BridgePluginService plugins, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            // The type rule is checked against the stored instance before anything is written.
            IResult? refusal = await PluginTypeRule.RefuseChangeAsync(writer, id, request.Type, ct);
            if (refusal is not null)
                return refusal;
            // The secret keys come from the instance's current type. They are fetched before the
            // update call runs.
            WriteResult result = await writer.UpdateRecordAsync(id, request.Name, request.Description, request.Settings?.ToJsonString(), ct,
                await plugins.SecretKeysForInstanceAsync(writer, id, ct));
            return MapMutationResult(result);
        }).ExcludeFromDescription();

        group.MapPatch("/instances/{id}", async (string id, UpdateInstanceRequest request, BridgeConfigWriter writer, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            IResult? refusal = await PluginTypeRule.RefuseChangeAsync(writer, id, request.Type, ct);
            if (refusal is not null)
                return refusal;
            WriteResult result = await writer.UpdateInstanceAsync(id,
                new InstancePatch { ConnectionString = request.ConnectionString, CommandTimeout = request.CommandTimeout }, ct);
            return MapMutationResult(result);
        }).ExcludeFromDescription();

        group.MapPatch("/instances/{id}/enabled", async (string id, SetEnabledRequest request, BridgeConfigWriter writer, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            // Enabled is nullable so a missing field is a 400 rather than a silent false.
            if (request.Enabled is not bool enabled)
                return Results.BadRequest("Enabled is required.");
            WriteResult result = await writer.SetEnabledAsync(id, enabled, ct);
            return MapMutationResult(result);
        }).ExcludeFromDescription();

        group.MapDelete("/instances/{id}", async (string id, BridgeConfigWriter writer, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            WriteResult result = await writer.RemoveInstanceAsync(id, ct);
            return MapMutationResult(result);
        }).ExcludeFromDescription();
        RouteHandlerBuilder settingsGet = group.MapGet("/instances/{id}/settings", async (string id, BridgeConfigWriter writer, BridgePluginService plugins, CancellationToken ct) =>
        {
            // The keys for the instance's own type: a decrypted secret field is no exception to the secrets-never-out rule.
            string? json = await writer.GetInstanceSettingsAsJsonAsync(id, ct, await plugins.SecretKeysForInstanceAsync(writer, id, ct));
            return json is null ? Results.NotFound() : Results.Text(json, "application/json");
        }).ExcludeFromDescription();
        if (authEnabled)
            settingsGet.RequireAuthorization("UiAccess");
        group.MapPut("/instances/{id}/settings", async (string id, HttpRequest request, BridgeConfigWriter writer, BridgePluginService plugins, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? deny = RequireAdmin(ctx, authEnabled);
            if (deny is not null)
                return deny;
            using StreamReader reader = new(request.Body);
            string body = await reader.ReadToEndAsync(ct);
            WriteResult result = await writer.SaveInstanceSettingsAsync(id, body, ct, await plugins.SecretKeysForInstanceAsync(writer, id, ct));
            return MapMutationResult(result);
        }).ExcludeFromDescription();

        RouteHandlerBuilder schema = group.MapGet("/instances/{id}/settings/schema", (string id, InstanceProjector projector, BridgePluginService plugins) =>
        {
            // The schema follows the instance's projected type. Both an unknown instance and a
            // type without a schema give 404.
            EgressInstanceDto? dto = projector.Project(id);
            if (dto is null)
                return Results.NotFound();
            string? json = plugins.GetSchema(dto.Type);
            return json is null ? Results.NotFound() : Results.Text(json, "application/json");
        }).ExcludeFromDescription();
        if (authEnabled)
            schema.RequireAuthorization("UiAccess");

        // ---- Backfill job surface (UI-facing) ----
        group.MapPost("/instances/{instanceId}/subscriptions/backfill",
            (string instanceId, BackfillRequest body, BridgeSupervisor plugins, EgressDispatcher dispatcher,
             BackfillJobRegistry jobs, IAtlasHubConnectionPool pool, IServiceProvider services, HttpContext ctx)
                =>
            {
                IResult? deny = RequireAdmin(ctx, authEnabled);
                // The metadata cache and logger are resolved optionally. Null for either is
                // accepted downstream.
                return deny ?? HandleBackfill(instanceId, body, plugins, dispatcher, jobs, pool,
                    services.GetService<EgressMetadataCache>(),
                    services.GetService<ILoggerFactory>()?.CreateLogger("Selravo.Bridge.Backfill"));
            })
            .ExcludeFromDescription();
        // Forces a one-shot refetch of a type-description subscription's description. Admin-only like backfill.
        group.MapPost("/instances/{instanceId}/subscriptions/resend-description",
            async (string instanceId, ResendDescriptionRequest body, BridgeSupervisor plugins, EgressDispatcher dispatcher, IAtlasHubConnectionPool pool, HttpContext ctx)
                =>
            {
                IResult? deny = RequireAdmin(ctx, authEnabled);
                if (deny is not null)
                    return deny;
                // The request-aborted token lets a dropped client cancel the fetch.
                return await ResendDescriptionAsync(instanceId, body, plugins, dispatcher, pool, ctx.RequestAborted);
            })
            .ExcludeFromDescription();
        // Reading a job's state needs only UiAccess. Cancelling it needs the administrator role.
        var gStatus = group.MapGet("/instances/{instanceId}/backfills/{jobId}", (string instanceId, string jobId, BackfillJobRegistry jobs) => GetBackfill(instanceId, jobId, jobs)).ExcludeFromDescription();
        if (authEnabled) gStatus.RequireAuthorization("UiAccess");
        group.MapPost("/instances/{instanceId}/backfills/{jobId}/cancel",
            (string instanceId, string jobId, BackfillJobRegistry jobs, HttpContext ctx)
                => { IResult? deny = RequireAdmin(ctx, authEnabled); return deny ?? CancelBackfill(instanceId, jobId, jobs); })
            .ExcludeFromDescription();
        return group;
    }

    /// <summary>Maps the result of a write on the configuration store onto the HTTP response.</summary>
    private static IResult MapMutationResult(WriteResult result) => result.FailureKind switch
    {
        WriteFailureKind.None => Results.NoContent(),
        WriteFailureKind.NotFound => Results.NotFound(result.Message),
        WriteFailureKind.Conflict => Results.Conflict(result.Message),
        _ => Results.BadRequest(result.Message),
    };

    /// <summary>Wraps <see cref="TryStartBackfill"/> in a 202 plus the job id on success; surfaces the refusal reason otherwise.
    /// <paramref name="metadata"/> is the enum value-to-display-name cache, only consulted when the subscription asks for
    /// enum values.</summary>
    internal static IResult HandleBackfill(string instanceId, BackfillRequest body, BridgeSupervisor plugins,
        EgressDispatcher dispatcher, BackfillJobRegistry jobs, IAtlasHubConnectionPool pool,
        EgressMetadataCache? metadata = null, ILogger? log = null)
    {
        (IResult? failure, string? jobId) = TryStartBackfill(instanceId, body, plugins, dispatcher, jobs, pool, metadata, log);
        // The job id is non-null whenever the failure is null, since TryStartBackfill returns both
        // together.
        return failure ?? TypedResults.Accepted($"/app/instances/{instanceId}/backfills/{jobId}", new BackfillAcceptedResponse(jobId!));
    }

    /// <summary>Validates and starts a backfill job for one subscription via <see cref="BackfillJobRegistry.Start"/>.
    /// Returns a null failure and the job id on success; a non-null failure result otherwise.</summary>
    internal static (IResult? Failure, string? JobId) TryStartBackfill(string instanceId, BackfillRequest body,
        BridgeSupervisor plugins, EgressDispatcher dispatcher, BackfillJobRegistry jobs, IAtlasHubConnectionPool pool,
        EgressMetadataCache? metadata = null, ILogger? log = null)
    {
        if (string.IsNullOrWhiteSpace(body.SubscriptionName))
            return (TypedResults.BadRequest("SubscriptionName is required."), null);
        var inst = plugins.GetInstances().FirstOrDefault(i => i.Id == instanceId);
        // Names match ordinally, so case matters. An unknown instance and an unknown subscription
        // both give 404.
        var sub = inst?.Subscriptions.FirstOrDefault(s => string.Equals(s.Name, body.SubscriptionName, StringComparison.Ordinal));
        if (sub is null)
            return (TypedResults.NotFound(), null);
        // Type-description subscriptions are refused here. The resend endpoint serves them
        // instead.
        if (sub.Mode == SubscriptionMode.TypeDescription)
            return (TypedResults.BadRequest("A type description has no history to backfill."), null);
        // A backfill needs the instance's running pump. Without one the request is a 409 and no
        // job is registered.
        if (!dispatcher.GetStatuses().Any(s => s.InstanceId == instanceId))
            return (TypedResults.Conflict("instance has no live pump"), null);
        long from = ToUtcTicks(body.From);
        // From is always given. A missing To means "up to now", fixed when the job starts.
        long to = body.To is { } toT ? ToUtcTicks(toT) : DateTime.UtcNow.Ticks;
        // The registry owns the job. The delegate gets the job's id and token, so cancelling
        // through the registry stops RunBackfillAsync.
        string jobId = jobs.Start(instanceId, sub, body.SubscriptionName, from, to,
            (id, ct) => RunBackfillAsync(id, instanceId, sub, from, to, dispatcher, jobs, pool, metadata, log, ct));
        return (null, jobId);
    }

    /// <summary>
    /// The lease is released when this method ends, whether the job completes, fails or is
    /// cancelled.
    /// </summary>
    private static async Task RunBackfillAsync(string id, string instanceId, EgressSubscription sub, long from, long to,
        EgressDispatcher dispatcher, BackfillJobRegistry jobs, IAtlasHubConnectionPool pool, EgressMetadataCache? metadata,
        ILogger? log, CancellationToken ct)
    {
        // The metadata view is only worth resolving when the subscription asked for enum values.
        await using IAtlasHubConnectionLease lease = pool.Borrow(sub.Branch, sub.Domain);
        // The backfill starts only once the lease is connected. The job's token also cancels this
        // wait.
        await lease.WaitConnectedAsync(ct).ConfigureAwait(false);
        // The view stays null when no enum values are wanted, or when no metadata cache was
        // resolved from the container.
        IEgressMetadata? view = sub.EnumValues == EgressEnumValues.Key ? null : metadata?.View(sub.Branch, sub.Domain);
        await BackfillJob.RunAsync(id, instanceId, sub, from, to, lease.Client, dispatcher, jobs, ct, view, log)
            .ConfigureAwait(false);
    }

    /// <summary>The bound on a single resend's description fetch.</summary>
    internal static readonly TimeSpan ResendDescriptionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Forces a description refetch for a type-description subscription: the first item of the type's description
    /// enumeration is fetched on a pooled Atlas connection lease, released at the end, and enqueued through the instance's
    /// dispatcher.</summary>
    internal static async Task<IResult> ResendDescriptionAsync(string instanceId, ResendDescriptionRequest body,
        BridgeSupervisor plugins, EgressDispatcher dispatcher, IAtlasHubConnectionPool pool, CancellationToken ct, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(body.SubscriptionName))
            return TypedResults.BadRequest("SubscriptionName is required.");
        var inst = plugins.GetInstances().FirstOrDefault(i => i.Id == instanceId);
        var sub = inst?.Subscriptions.FirstOrDefault(s => string.Equals(s.Name, body.SubscriptionName, StringComparison.Ordinal));
        if (sub is null)
            return TypedResults.NotFound();
        // This is the inverse of the backfill rule: only type-description subscriptions may
        // resend.
        if (sub.Mode != SubscriptionMode.TypeDescription)
            return TypedResults.BadRequest("Only a type-description subscription can resend its description.");
        if (!dispatcher.GetStatuses().Any(s => s.InstanceId == instanceId))
            return TypedResults.Conflict("instance has no live pump");

        // Bound the single enumeration item so a hung session cannot leak this request.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The default is ResendDescriptionTimeout (30 s). The parameter lets a caller set another
        // bound.
        bounded.CancelAfter(timeout ?? ResendDescriptionTimeout);
        Selravo.Atlas.Shared.Ingestion.TypeDescriptionDto? dto;
        // The filter on the catch below separates this endpoint's own bound from the caller going
        // away. If the request was aborted, the cancellation propagates instead of producing a
        // 504.
        try
        {
            // The lease is disposed on every path out of the try, including the early 409.
            await using IAtlasHubConnectionLease lease = pool.Borrow(sub.Branch, sub.Domain);
            await lease.WaitConnectedAsync(bounded.Token).ConfigureAwait(false);
            // One item, then leave the short-lived enumeration. If Atlas had nothing for the URI, report it rather than
            // reporting success.
            await using var enumerator = lease.Client
                .SubscribeToTypeDescriptionAsync(sub.TypeUri, bounded.Token)
                .GetAsyncEnumerator(bounded.Token);
            // An enumeration that ends with no item is a 409, never a silent 204.
            if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
                return TypedResults.Conflict("Atlas returned no description for the subscribed type.");
            dto = enumerator.Current;
        }
        catch (OperationCanceledException) when (bounded.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only this endpoint's own bound tripped (the caller is still there to read the status): a hung or expired Atlas
            // session must not leave the request unanswered.
            return Results.Text("Atlas did not return the type description in time; check the Atlas connection and try again.",
                "text/plain", statusCode: 504);
        }

        // A deleted type gets a 409 rather than a success.
        if (dto.Deleted)
            return TypedResults.Conflict("The subscribed type no longer exists in Atlas.");

        // A plain batch the live worker enqueues as is.
        EgressDescriptionBatch batch = new(sub, dto, EgressDescriptionBatch.Flatten(dto));
        // This uses the request token, not the bounded one, so the resend timeout covers only the
        // connect and the fetch, not the enqueue.
        await dispatcher.EnqueueDescriptionAsync(instanceId, batch, ct).ConfigureAwait(false);
        return TypedResults.NoContent();
    }

    internal static IResult GetBackfill(string instanceId, string jobId, BackfillJobRegistry jobs)
    {
        // Do NOT filter on status == Running: a job that just transitioned to Cancelled/Completed must still be reachable.
        var s = jobs.GetStatuses().FirstOrDefault(x => x.JobId == jobId && x.InstanceId == instanceId);
        return s is null ? TypedResults.NotFound() : TypedResults.Ok(BackfillJobDto.From(s));
    }

    internal static IResult CancelBackfill(string instanceId, string jobId, BackfillJobRegistry jobs)
    {
        // Matching on both ids means a job id under a different instance gives 404, not a cancel.
        var s = jobs.GetStatuses().FirstOrDefault(x => x.JobId == jobId && x.InstanceId == instanceId);
        if (s is null) return TypedResults.NotFound();
        // Cancel returning false means the job exists but has already ended, so 409.
        return jobs.Cancel(jobId) ? TypedResults.NoContent() : TypedResults.Conflict("Backfill job has already finished.");
    }

    /// <summary>
    /// Only Local values are converted. Utc and Unspecified ticks are taken as they stand, so an
    /// Unspecified time is read as UTC. For example, 10:00 Local at UTC+2 becomes the ticks of
    /// 08:00.
    /// </summary>
    private static long ToUtcTicks(DateTime dt) => dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime().Ticks : dt.Ticks;

    /// <summary>Null when the caller may write (standalone, or the Selravo administrator role in cluster mode); otherwise the
    /// denial to return.</summary>
    internal static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        // In standalone mode every write is open.
        if (!authEnabled)
            return null;
        // An unauthenticated caller gets 401. An authenticated caller without the role gets 403.
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();
        return ctx.User.IsInRole("pulse:administrator") ? null : Results.StatusCode(403);
    }
}
