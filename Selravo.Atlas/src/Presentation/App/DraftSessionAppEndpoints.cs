using Selravo.Atlas.Application.V2.Drafts;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// The portal's draft editing surface: the <c>/app/branches/{branch}/draft</c> endpoints.
/// </summary>
public static class DraftSessionAppEndpoints
{
    /// <summary>
    /// Authorization is decided once at mapping time, so changing the authentication setting takes
    /// effect only after the endpoints are mapped again.
    /// </summary>
    public static IEndpointRouteBuilder MapDraftSessionAppEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        var group = app.MapGroup("/app/branches/{branch}/draft");

        // Read: needs UI access when the host runs with authentication.
        var status = group.MapGet("/", GetDraftStatus)
            .ExcludeFromDescription();
        // Without authentication the read endpoint carries no policy at all, matching the open dev
        // setup described for publish.
        if (authEnabled)
        {
            status.RequireAuthorization("UiAccess");
        }

        // Publishing lands a commit in shared history, so it is admin-only when the
        // host runs with authentication; the handler enforces that itself.
        group.MapPost("/publish", PublishDraft)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Discarding only drops this person's own unpublished work; refreshing only
        // syncs their session with the real branch. Writes, sure — but nobody else's.
        var abort = group.MapDelete("/", DiscardDraft)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            abort.RequireAuthorization("UiAccess");
        }

        var refresh = group.MapPost("/refresh", RefreshDraft)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            refresh.RequireAuthorization("UiAccess");
        }

        return app;
    }

    private static async Task<IResult> GetDraftStatus(
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // The raw route value is passed alongside the context so the decoder can restore a branch
        // name whose segment was encoded; every handler decodes before building its query or
        // command.
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var user = WriteAuthorResolver.ResolveWriteAuthor(context);

        var result = await sender.Send(
            new GetDraftSessionStatusQuery(decoded, user.Id), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Publish is mapped with AllowAnonymous, so this handler is the only admin check; removing the
    /// gate opens publishing to anyone when authentication is on.
    /// </summary>
    private static async Task<IResult> PublishDraft(
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // Admin-only when the host has authentication on (open on a dev instance,
        // where there is no authentication at all).
        var denied = AppAuthGate.RequireAdmin(context, context.RequestServices
            .GetRequiredService<IConfiguration>().IsAuthEnabled());
        // A non-null result is the refusal response itself and is returned as is, before the
        // branch is decoded or any command is sent.
        if (denied is not null)
        {
            return denied;
        }

        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var user = WriteAuthorResolver.ResolveWriteAuthor(context);

        // The whole resolved author goes to the command, while the status query above only needs
        // the user's id.
        var result = await sender.Send(
            new PublishDraftSessionCommand(decoded, user), ct);

        // A failed result means the command itself could not run; a refusal to publish comes back
        // as a success whose Status explains why.
        if (!result.IsSuccess)
        {
            return result.Error.ToHttpResult();
        }

        var publish = result.Value;

        // Did not publish — say *why* in the same problem shape the batch-commit
        // endpoints use for an invalid bundle and a merge conflict, so the portal
        // can render both without knowing which path produced them, and keep the
        // "Nothing to publish" case distinct from a successful one.
        return publish.Status switch
        {
            DraftPublishStatus.Published => Results.Ok(publish),
            DraftPublishStatus.Invalid => V1Problems.PublishRefused(
                publish.Violations, decoded),
            DraftPublishStatus.Conflicted => V1Problems.PublishConflicted(
                publish.ConflictFiles,
                $"Your draft could not be merged with '{decoded}'. Neither branch was changed."),
            DraftPublishStatus.NothingToPublish => V1Problems.NothingToPublish(
                $"Your draft has nothing that '{decoded}' does not already have."),
            _ => Results.Ok(publish)
        };
    }

    private static async Task<IResult> DiscardDraft(
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var user = WriteAuthorResolver.ResolveWriteAuthor(context);

        var result = await sender.Send(
            new DiscardDraftSessionCommand(decoded, user), ct);

        if (!result.IsSuccess)
        {
            return result.Error.ToHttpResult();
        }

        // `false`: this person had no draft here — a 404, so the portal can say
        // "there is no draft to discard" rather than report a discard that did not
        // happen.
        return result.Value
            ? Results.NoContent()
            : new Error(
                    "Draft.NoSession",
                    $"You have no draft session on branch '{decoded}' to discard.",
                    ErrorType.NotFound)
                .ToHttpResult();
    }

    private static async Task<IResult> RefreshDraft(
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        var decoded = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var user = WriteAuthorResolver.ResolveWriteAuthor(context);

        var result = await sender.Send(
            new RefreshDraftSessionCommand(decoded, user), ct);

        if (!result.IsSuccess)
        {
            return result.Error.ToHttpResult();
        }

        // The branch could not be merged into the draft — a 409 in the same shape
        // as a publish conflict.
        return result.Value.Status == DraftRefreshStatus.Conflicted
            ? V1Problems.PublishConflicted(result.Value.ConflictFiles,
                $"'{decoded}' could not be merged into your draft. Your draft was not changed.")
            : Results.Ok(result.Value);
    }
}
