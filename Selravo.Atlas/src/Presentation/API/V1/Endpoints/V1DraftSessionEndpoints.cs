/*
 * Exposes HTTP endpoints under a branch route that let the caller inspect, publish, discard or
 * refresh their own draft session on that branch. Each handler follows the same path: it decodes
 * the branch route value, resolves the caller as the write author, sends a query or command
 * through MediatR, and translates the result into an HTTP response. Failures from the application
 * layer pass straight through ToHttpResult. Success values whose outcomes mean refusal, conflict
 * or absence are reshaped into problem responses here.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.V2.Drafts;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// Holds only static route registration and handlers. All state lives behind the MediatR requests.
/// </summary>
public static class V1DraftSessionEndpoints
{
    /// <summary>
    /// Must run during startup route mapping. The configuration is used only to apply the shared
    /// API auth requirement to the whole group.
    /// </summary>
    public static void MapV1DraftSessionEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The {branch} segment binds to each handler's branch parameter. Because auth is attached
        // to the group, all four routes inherit it, and any route added to this group does too.
        var group = app.MapGroup("/api/v1/branches/{branch}/draft")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // The declared Produces types and status codes feed the API description only. They do not
        // constrain what the handlers actually return.
        group.MapGet("/", GetDraftStatus)
            .WithName("V1GetDraftSession")
            .WithSummary("Report the caller's draft session on a branch, and whether it can be published")
            .WithDescription("Returns whether the caller holds a draft session on this branch and how far it and "
                + "the branch have moved apart. Under lazy materialisation a session exists only because a save "
                + "failed validation, so hasSession=false means everything you have saved is already published. "
                + "Mutation-free and cheap: it deliberately does NOT dry-run the publish merge, so canPublish is "
                + "the git half of readiness — combine it with "
                + "GET .../domains/{domain}/validation for the validity half. Publish itself remains the "
                + "authoritative gate.")
            .Produces<Infrastructure.Sessions.DraftSessionStatus>()
            .ProducesProblem(404)
            .WithTags("Draft Sessions");

        group.MapPost("/publish", PublishDraft)
            .WithName("V1PublishDraftSession")
            .WithSummary("Publish the caller's draft session onto its target branch, if it validates")
            .WithDescription("Merges the target branch into the draft's content on a scratch ref, re-validates "
                + "the MERGED result across every domain and library, and fast-forwards the target only when "
                + "that comes back clean — then tears the session down. The re-validation is mandatory rather "
                + "than defensive: two independently-valid drafts can be jointly invalid. A refusal never "
                + "mutates the draft. 200 on publish; 409 with conflictFiles on a conflict; 409 when there is "
                + "nothing to publish; 422 with violations[] when the merged result is invalid.")
            .Produces<Infrastructure.Sessions.DraftPublishResult>()
            .ProducesProblem(404)
            .ProducesProblem(409)
            .ProducesProblem(422)
            .WithTags("Draft Sessions");

        group.MapDelete("/", DiscardDraft)
            .WithName("V1DiscardDraftSession")
            .WithSummary("Discard the caller's draft session, abandoning its unpublished work")
            .WithDescription("Deletes the caller's draft branch, worktree and record for this branch, "
                + "abandoning any commits the target does not have. Fully destructive BY DESIGN, and the "
                + "deliberate contrast with the idle sweep, which reclaims only the worktree and keeps "
                + "anything unpublished: idle is neither conclusive nor user-initiated, and this is both. "
                + "The target branch is never touched, so already-published work stays published. 204 on "
                + "discard; 404 when there was no session to discard.")
            .Produces(204)
            .ProducesProblem(404)
            .WithTags("Draft Sessions");

        group.MapPost("/refresh", RefreshDraft)
            .WithName("V1RefreshDraftSession")
            .WithSummary("Merge the target branch into the caller's draft, so they edit against current content")
            .WithDescription("The other merge, and deliberately not a gate: it re-validates nothing (a draft is "
                + "allowed to be invalid) and never touches the target branch. Explicit rather than automatic "
                + "on the next write, because pulling a colleague's changes in can change a draft's validity "
                + "underneath its author. 200 on merge or already-current; 409 with conflictFiles on a "
                + "conflict, with the draft left untouched.")
            .Produces<Infrastructure.Sessions.DraftRefreshResult>()
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithTags("Draft Sessions");
    }

    /// <summary>
    /// Read-only handler. It sends a query rather than a command and does no outcome mapping, so
    /// any success value is returned as 200 unchanged.
    /// </summary>
    private static async Task<IResult> GetDraftStatus(
        string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // The decoded name, not the raw route string, is what reaches the application layer and
        // what appears in user-facing messages. The other handlers repeat this step.
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The query receives only the author's Id, while the three commands receive the whole
        // author object.
        var result = await sender.Send(new GetDraftSessionStatusQuery(decoded, author.Id), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// A successful send still carries one of several publish outcomes. Only Published maps to 200;
    /// refusals become problem responses chosen by Status.
    /// </summary>
    private static async Task<IResult> PublishDraft(
        string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(new PublishDraftSessionCommand(decoded, author), ct);
        if (!result.IsSuccess) return result.Error.ToHttpResult();

        // For example, a Conflicted result returns the ConflictFiles with a message naming the
        // decoded branch. An Invalid result passes Violations to PublishRefused instead.
        return result.Value.Status switch
        {
            Infrastructure.Sessions.DraftPublishStatus.Published
                => Results.Ok(result.Value),
            Infrastructure.Sessions.DraftPublishStatus.Invalid
                => V1Problems.PublishRefused(result.Value.Violations, decoded),
            Infrastructure.Sessions.DraftPublishStatus.Conflicted
                => V1Problems.PublishConflicted(result.Value.ConflictFiles,
                    $"Your draft could not be merged with '{decoded}'. Neither branch was changed."),
            Infrastructure.Sessions.DraftPublishStatus.NothingToPublish
                => V1Problems.NothingToPublish($"Your draft has nothing that '{decoded}' does not already have."),
            // Defensive: a new outcome should surface rather than be misreported as a refusal.
            _ => Results.Ok(result.Value)
        };
    }

    /// <summary>
    /// The command reports a boolean rather than a status. True means a session was removed; false
    /// means there was none.
    /// </summary>
    private static async Task<IResult> DiscardDraft(
        string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(new DiscardDraftSessionCommand(decoded, author), ct);
        if (!result.IsSuccess) return result.Error.ToHttpResult();

        // The false case has no error from the handler, so a NotFound error is built here and sent
        // through the same ToHttpResult mapping used for real failures. A discard on a branch with
        // no session therefore reads like any other not-found.
        return result.Value
            ? Results.NoContent()
            : new Core.Domain.Abstractions.Error("Draft.NoSession",
                $"You have no draft session on branch '{decoded}' to discard.",
                Core.Domain.Abstractions.ErrorType.NotFound).ToHttpResult();
    }

    /// <summary>
    /// Refresh reports a status, but only Conflicted is treated specially.
    /// </summary>
    private static async Task<IResult> RefreshDraft(
        string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(new RefreshDraftSessionCommand(decoded, author), ct);
        if (!result.IsSuccess) return result.Error.ToHttpResult();

        // The conflict response reuses the publish-conflict helper with a refresh-specific
        // message. Every other status, including a draft that is already current, returns 200 with
        // the result body.
        return result.Value.Status == Infrastructure.Sessions.DraftRefreshStatus.Conflicted
            ? V1Problems.PublishConflicted(result.Value.ConflictFiles,
                $"'{decoded}' could not be merged into your draft. Your draft was not changed.")
            : Results.Ok(result.Value);
    }

}
