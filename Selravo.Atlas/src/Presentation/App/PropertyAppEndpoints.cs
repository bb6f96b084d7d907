/*
 * Maps the UI-facing "/app" routes for reading and editing the properties of domains and libraries
 * on a branch, and turns each request into a MediatR query or command. Read routes get the
 * "UiAccess" policy only when auth is enabled in configuration. Write routes are registered
 * anonymous and instead call RequireAdmin inside the handler, which checks configuration again per
 * request. Every handler passes the branch route value through RouteSegmentDecoder before building
 * its request. Writes send a batch of one item and unwrap the first result, and deletes go through
 * ToDeleteResult so that a blocked delete can report its dependents.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MediatR;
using System.Security.Claims;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

public static class PropertyAppEndpoints
{
    public static IEndpointRouteBuilder MapPropertyAppEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The flag is read once, while the routes are mapped, so it decides whether the read
        // routes carry a policy at all; the write handlers read configuration again on each
        // request.
        var authEnabled = Auth.AuthExtensions.IsAuthEnabled(configuration);
        // Every route below shares this prefix, so the domain list resolves to a path such as
        // "/app/branches/main/domains/sales/properties".
        var group = app.MapGroup("/app");

        // Domain properties
        var getDomainProps = group.MapGet("/branches/{branch}/domains/{domain}/properties", GetDomainProperties).ExcludeFromDescription();
        // ExcludeFromDescription keeps the route out of the API description; when auth is disabled
        // no policy is attached and the route is open.
        if (authEnabled) getDomainProps.RequireAuthorization("UiAccess");

        var getDomainProp = group.MapGet("/branches/{branch}/domains/{domain}/properties/{name}", GetDomainProperty).ExcludeFromDescription();
        if (authEnabled) getDomainProp.RequireAuthorization("UiAccess");

        // Write endpoints are gated by RequireAdmin inside each handler.
        group.MapPost("/branches/{branch}/domains/{domain}/properties", AddDomainProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();
        // The property to change is taken from the {name} segment, not from the body.
        group.MapPatch("/branches/{branch}/domains/{domain}/properties/{name}", UpdateDomainProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();
        // Answers 204 on success, or a delete-blocked problem built by ToDeleteResult.
        group.MapDelete("/branches/{branch}/domains/{domain}/properties/{name}", RemoveDomainProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Library properties
        var getLibProps = group.MapGet("/branches/{branch}/libraries/{library}/properties", GetLibraryProperties).ExcludeFromDescription();
        if (authEnabled) getLibProps.RequireAuthorization("UiAccess");

        var getLibProp = group.MapGet("/branches/{branch}/libraries/{library}/properties/{name}", GetLibraryProperty).ExcludeFromDescription();
        if (authEnabled) getLibProp.RequireAuthorization("UiAccess");

        // Write endpoints are gated by RequireAdmin inside each handler.
        group.MapPost("/branches/{branch}/libraries/{library}/properties", AddLibraryProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();
        group.MapPatch("/branches/{branch}/libraries/{library}/properties/{name}", UpdateLibraryProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();
        group.MapDelete("/branches/{branch}/libraries/{library}/properties/{name}", RemoveLibraryProperty)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Returning the builder lets the caller chain further Map calls.
        return app;
    }

    /// <summary>
    /// Only the branch value is re-read through the decoder; domain is used as routing bound it.
    /// </summary>
    private static async Task<IResult> GetDomainProperties(
        string domain, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // On success the value is returned with 200; any failure is turned into a response by the
        // error's ToHttpResult mapping.
        var result = await sender.Send(new Selravo.Atlas.Application.V2.Domains.Properties.GetDomainPropertiesQuery(domain, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainProperty(
        string domain, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // A single-property lookup uses the same success/failure mapping as the list.
        var result = await sender.Send(new Selravo.Atlas.Application.V2.Domains.Properties.GetDomainPropertyQuery(domain, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainProperty(
        string domain, string branch,
        [FromBody] Selravo.Atlas.Infrastructure.Persistence.Models.AddPropertyRequest request,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        // A non-null result from RequireAdmin is returned as is, before the branch is decoded or
        // anything is sent, so a denied request triggers no command.
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        // The author resolved from the request context travels with the command.
        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The single body is wrapped in a one-element collection, which is why the success path
        // reads Value[0].
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Domains.Properties.AddDomainPropertiesCommand(
                domain, branch, commit, [request]), ct);
        // Results.Json with an explicit 201 sends the created item as the body without a Location
        // header.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainProperty(
        string domain, string branch, string name,
        [FromBody] Selravo.Atlas.Infrastructure.Persistence.Models.UpdatePropertyApiRequest update,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        // PropertyUpdateItem pairs the route name with the body, giving a batch of one update.
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Domains.Properties.UpdateDomainPropertiesCommand(
                domain, branch, commit, [new Selravo.Atlas.Application.V2.PropertyUpdateItem(name, update)]), ct);
        // A successful update answers 200 with the single updated item.
        return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainProperty(
        string domain, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The name is sent as a one-element list of properties to remove.
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Domains.Properties.RemoveDomainPropertiesCommand(
                domain, branch, commit, [name]), ct);
        // Success and failure shaping is shared with the library delete.
        return ToDeleteResult(result, name);
    }

    /// <summary>
    /// Library handlers mirror the domain ones with the library route value in place of domain.
    /// </summary>
    private static async Task<IResult> GetLibraryProperties(
        string library, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Same 200-or-mapped-error handling as GetDomainProperties.
        var result = await sender.Send(new Selravo.Atlas.Application.V2.Libraries.Properties.GetLibraryPropertiesQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryProperty(
        string library, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new Selravo.Atlas.Application.V2.Libraries.Properties.GetLibraryPropertyQuery(library, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryProperty(
        string library, string branch,
        [FromBody] Selravo.Atlas.Infrastructure.Persistence.Models.AddPropertyRequest request,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        // The admin check comes first here too, before decoding or sending.
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Libraries.Properties.AddLibraryPropertiesCommand(
                library, branch, commit, [request]), ct);
        // Same 201-with-first-item handling as AddDomainProperty.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryProperty(
        string library, string branch, string name,
        [FromBody] Selravo.Atlas.Infrastructure.Persistence.Models.UpdatePropertyApiRequest update,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Libraries.Properties.UpdateLibraryPropertiesCommand(
                library, branch, commit, [new Selravo.Atlas.Application.V2.PropertyUpdateItem(name, update)]), ct);
        return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryProperty(
        string library, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        if (RequireAdmin(context) is { } denied) return denied;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
        // As with domains, a one-element list of names is removed.
        var result = await sender.Send(
            new Selravo.Atlas.Application.V2.Libraries.Properties.RemoveLibraryPropertiesCommand(
                library, branch, commit, [name]), ct);
        return ToDeleteResult(result, name);
    }

    /// <summary>
    /// Turns a delete-blocked error carried by the result into a problem
    /// response that lists the dependents.
    /// </summary>
    private static IResult ToDeleteResult(Core.Domain.Abstractions.Result<System.Collections.Generic.IReadOnlyList<string>> result, string name)
    {
        // Success answers 204 with no body; the list in the result is not used.
        if (result.IsSuccess) return Results.NoContent();
        // An error wrapped in BatchItemError is unwrapped to its Inner error so that a blocked
        // delete inside a batch is still recognised; other errors are used directly.
        var error = result.Error is Application.V2.BatchItemError item ? item.Inner : result.Error;
        // Any error other than a blocked delete goes through the normal HTTP mapping.
        if (error is not Application.V2.PropertyDeleteBlockedError blocked) return error.ToHttpResult();

        // Each dependent is copied into the V1 shape, with the kind "type" renamed to "entity" and
        // every other kind passed through unchanged.
        var dependents = blocked.Dependents
            .Select(d => new Selravo.Atlas.Presentation.API.V1.DeleteBlockedDependent(
                d.Id, d.Name,
                d.Kind == "type" ? "entity" : d.Kind,
                d.ReferenceType))
            .ToList();

        // The count in the message follows the list, e.g. one dependent reads "declared on 1 type"
        // and three read "declared on 3 types".
        return Selravo.Atlas.Presentation.API.V1.V1Problems.DeleteBlocked(
            new Selravo.Atlas.Presentation.API.V1.DeleteBlockedTarget(name, "property"),
            dependents,
            $"Cannot delete '{name}' — it is declared on {dependents.Count} " +
            $"{(dependents.Count == 1 ? "type" : "types")}. Detach from those types first.");
    }

    /// <summary>
    /// Returns null when the caller may proceed, otherwise the denial result from AppAuthGate;
    /// IConfiguration is resolved from the request's services on each call.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx)
    {
        var cfg = ctx.RequestServices.GetRequiredService<IConfiguration>();
        var authEnabled = Auth.AuthExtensions.IsAuthEnabled(cfg);
        return AppAuthGate.RequireAdmin(ctx, authEnabled);
    }
}
