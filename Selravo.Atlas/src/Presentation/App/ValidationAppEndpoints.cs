/*
 * Exposes two read-only /app routes that report validation status, one for a domain and one for a
 * library on a named branch. Each handler first passes the branch route value through
 * RouteSegmentDecoder, then sends a MediatR query. It turns the Result into 200 with the status
 * payload, or into the error's HTTP response via ToHttpResult. Mapping reads the auth flag once
 * from configuration. When it is on, both routes require the UiAccess policy; when it is off, this
 * code adds no authorization requirement to them.
 */
using MediatR;
using Selravo.Atlas.Application.V2.Domains.Validation;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

public static class ValidationAppEndpoints
{
    public static IEndpointRouteBuilder MapValidationAppEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // The flag is read once here, so the routes mapped below keep the value it had when
        // mapping ran.
        var authEnabled = configuration.IsAuthEnabled();

        var group = app.MapGroup("/app");

        // ── Domain Validation ──────────────────────────────────────────
        // GET /app/branches/{branch}/domains/{domain}/validation
        var getDomainValidation = group.MapGet(
                "/branches/{branch}/domains/{domain}/validation",
                GetDomainValidation)
            .ExcludeFromDescription();
        if (authEnabled)
            getDomainValidation.RequireAuthorization("UiAccess");

        // ── Library Validation ─────────────────────────────────────────
        // GET /app/branches/{branch}/libraries/{library}/validation
        var getLibraryValidation = group.MapGet(
                "/branches/{branch}/libraries/{library}/validation",
                GetLibraryValidation)
            .ExcludeFromDescription();
        if (authEnabled)
            getLibraryValidation.RequireAuthorization("UiAccess");

        return app;
    }

    // ── Handlers ──────────────────────────────────────────────────────

    static async Task<IResult> GetDomainValidation(
        string domain,
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // Only branch goes through the decoder, which is given the HttpContext and the "branch"
        // route key; domain reaches the query exactly as model binding produced it.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        Result<ValidationStatusResponse> result =
            await sender.Send(new GetDomainValidationStatusQuery(domain, branch), ct);

        // Both handlers share this shape: the success value is returned as-is with 200, and any
        // failure is left to ToHttpResult to choose the status and body.
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    static async Task<IResult> GetLibraryValidation(
        string library,
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        Result<ValidationStatusResponse> result =
            await sender.Send(new GetLibraryValidationStatusQuery(library, branch), ct);

        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }
}
