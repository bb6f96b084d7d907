/*
 * Maps /app/commissioning as a status read plus import and reopen writes. Each handler passes its
 * work straight to ICommissioningService and sends the returned CommissioningView result through
 * ToResult. Every call accepts an optional branch query value, which reaches the service
 * unchanged. The read gets the UiAccess policy only when auth is enabled. The writes are
 * AllowAnonymous, are gated by AppAuthGate.RequireAdmin inside the handler, and pass on the
 * resolved write author.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Commissioning;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>Import-selection body (the picked examples).</summary>
public sealed record CommissioningImportRequest(List<string>? Examples);

/// <summary>
/// WI-4.4b: commissioning status, example import and reopen. Reads are UI-gated;
/// import and reopen are admin-only.
/// </summary>
public static class AppCommissioningEndpoints
{
    /// <summary>
    /// Thin map: resolve the service, delegate, render. No MediatR wrapping.
    /// </summary>
    public static IEndpointRouteBuilder MapAppCommissioningEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Read when the endpoints are mapped; it decides both the read policy and what
        // RequireAdmin receives.
        var authEnabled = configuration.IsAuthEnabled();
        var group = app.MapGroup("/app/commissioning");

        // Mapped at the group root, so the path is exactly /app/commissioning.
        var view = group.MapGet("", async (
                [FromServices] ICommissioningService service, CancellationToken ct,
                [FromQuery] string? branch = null) =>
            {
                var result = await service.GetViewAsync(branch, ct);
                return ToResult(result);
            })
            .ExcludeFromDescription();
        if (authEnabled) view.RequireAuthorization("UiAccess");

        group.MapPost("/import", async (
                CommissioningImportRequest request,
                [FromServices] ICommissioningService service, HttpContext ctx, CancellationToken ct,
                [FromQuery] string? branch = null) =>
            {
                // A non-null result from the admin gate is returned at once, and the service is
                // not called.
                var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
                if (denied is not null) return denied;
                // A missing body or a null Examples list becomes an empty list, so the service
                // always receives a non-null selection.
                var examples = request?.Examples ?? [];
                var result = await service.ImportAsync(examples, WriteAuthorResolver.ResolveWriteAuthor(ctx), branch, ct);
                return ToResult(result);
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPost("/reopen", async ([FromServices] ICommissioningService service, HttpContext ctx, CancellationToken ct,
                [FromQuery] string? branch = null) =>
            {
                var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
                if (denied is not null) return denied;
                // Reopen takes no body; only the author and the optional branch reach the service.
                var result = await service.ReopenAsync(WriteAuthorResolver.ResolveWriteAuthor(ctx), branch, ct);
                return ToResult(result);
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        return app;
    }

    // ---------------------------------------------------------------
    // Mapping
    // ---------------------------------------------------------------

    private static IResult ToResult(Result<CommissioningView> result)
    {
        if (result.IsSuccess)
        {
            // ToDto flattens the view into fixed camel-case fields. A null State becomes state:
            // null, and each example merges its descriptor fields with alreadyImported.
            return Results.Ok(ToDto(result.Value));
        }

        var error = result.Error;
        // An unknown branch is "not found".
        if (error.Key == "Commissioning.BranchNotFound")
        {
            // The 404 problem keeps the service's message as detail and adds the error key as a
            // code extension, so clients can tell this failure apart from others.
            return Results.Problem(
                title: "Not Found",
                detail: error.Message,
                statusCode: StatusCodes.Status404NotFound,
                type: "https://problems.example/errors/not-found",
                extensions: new Dictionary<string, object?> { ["code"] = error.Key });
        }

        return error.ToHttpResult();
    }

    /// <summary>Wire shape of the commissioning status.</summary>
    private static object ToDto(CommissioningView view) => new
    {
        commissioned = view.Commissioned,
        state = view.State is null ? null : new
        {
            completed = view.State.Completed,
            importedExamples = view.State.ImportedExamples,
            at = view.State.At,
            atlasVersion = view.State.AtlasVersion,
        },
        examples = view.Examples.Select(e => new
        {
            name = e.Descriptor.Name,
            title = e.Descriptor.Title,
            description = e.Descriptor.Description,
            vertical = e.Descriptor.Vertical,
            tags = e.Descriptor.Tags,
            kind = e.Descriptor.Kind,
            requiredLibraries = e.Descriptor.RequiredLibraries,
            icon = e.Descriptor.Icon,
            alreadyImported = e.AlreadyImported,
        }),
    };
}
