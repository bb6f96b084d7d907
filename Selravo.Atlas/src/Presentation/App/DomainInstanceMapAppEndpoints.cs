/*
 * Exposes instance map files and the instance map entries inside them as JSON REST routes under
 * /app, turning route values and bodies into MediatR queries or commands and mapping each Result
 * to an HTTP response. MapAppDomainInstanceMapEndpoints reads the auth flag from configuration and
 * hands it to MapDomainInstanceMapEndpoints, which registers three read routes and five write
 * routes. Read routes get the UiAccess policy when auth is on. Write routes are marked anonymous
 * and instead call AppAuthGate.RequireAdmin inside the handler before sending anything. Write
 * commands are built from one-element arrays, and each success response uses the first returned
 * element.
 */
#nullable enable

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.InstanceMaps;
using Selravo.Atlas.Application.V2.Domains.Instances;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Instance map file and instance map REST endpoints for the <c>/app</c> gateway.
/// </summary>
public static class DomainInstanceMapAppEndpoints
{
    /// <summary>
    /// Registers instance map JSON REST endpoints on the given group.
    /// </summary>
    public static RouteGroupBuilder MapDomainInstanceMapEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // Every route here is hidden from API descriptions by ExcludeFromDescription. The UiAccess
        // policy is attached only when auth is enabled, so with auth off this method adds no
        // authorization metadata to the read routes.
        RouteHandlerBuilder getFiles = group.MapGet("/branches/{branch}/domains/{domain}/instance-maps/", GetFiles)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            getFiles.RequireAuthorization("UiAccess");
        }

        // A GET for .../instance-maps/instances/instances fits both this template and the {id}
        // template below. ASP.NET Core route precedence ranks the literal instances segment above
        // the {fileName} parameter, so such a request reaches GetById with id "instances".
        RouteHandlerBuilder getFileInstances = group.MapGet("/branches/{branch}/domains/{domain}/instance-maps/{fileName}/instances", GetFileInstances)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            getFileInstances.RequireAuthorization("UiAccess");
        }

        RouteHandlerBuilder getById = group.MapGet("/branches/{branch}/domains/{domain}/instance-maps/instances/{id}", GetById)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            getById.RequireAuthorization("UiAccess");
        }

        // Write routes are AllowAnonymous, so endpoint authorization never blocks them. The admin
        // check runs inside each handler through AppAuthGate.RequireAdmin, using the authEnabled
        // value captured by this lambda.
        group.MapPost("/branches/{branch}/domains/{domain}/instance-maps/",
                async (string domain, string branch, CreateInstanceMapFileRequest request,
                    HttpContext context, MediatR.ISender sender, CancellationToken ct) =>
                {
                    // Unlike the read handlers, the write handlers do not decode branch
                    // themselves, so each wrapping lambda must decode it before the call. Domain,
                    // fileName and id are passed on exactly as bound.
                    branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                    return await CreateFile(domain, branch, request, context, sender, authEnabled, ct);
                })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapDelete("/branches/{branch}/domains/{domain}/instance-maps/{fileName}",
                async (string domain, string branch, string fileName,
                    HttpContext context, MediatR.ISender sender, CancellationToken ct) =>
                {
                    branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                    return await DeleteFile(domain, branch, fileName, context, sender, authEnabled, ct);
                })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPost("/branches/{branch}/domains/{domain}/instance-maps/{fileName}/instances",
                async (string domain, string branch, string fileName,
                    AddInstanceMapRequest instanceMap,
                    HttpContext context, MediatR.ISender sender, CancellationToken ct) =>
                {
                    branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                    return await AddFileInstance(domain, branch, fileName, instanceMap, context, sender,
                        authEnabled, ct);
                })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPatch("/branches/{branch}/domains/{domain}/instance-maps/instances/{id}",
                async (string domain, string branch, string id,
                    UpdateInstanceMapApiRequest update,
                    HttpContext context, MediatR.ISender sender, CancellationToken ct) =>
                {
                    branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                    return await UpdateById(domain, branch, id, update, context, sender, authEnabled, ct);
                })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapDelete("/branches/{branch}/domains/{domain}/instance-maps/instances/{id}",
                async (string domain, string branch, string id,
                    HttpContext context, MediatR.ISender sender, CancellationToken ct) =>
                {
                    branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                    return await RemoveById(domain, branch, id, context, sender, authEnabled, ct);
                })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // Returns the same group that was passed in, so the caller can keep configuring it.
        return group;
    }

    // ----- Endpoint handlers --------------------------------------------------

    private static async Task<IResult> GetFiles(
        string domain,
        string branch,
        HttpContext context,
        MediatR.ISender sender,
        CancellationToken ct)
    {
        // Read handlers are bound directly as route delegates with no wrapping lambda, so they
        // decode branch here themselves.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        Result<IEnumerable<string>> result =
            await sender.Send(new GetInstanceMapFilesQuery(domain, branch), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> CreateFile(
        string domain,
        string branch,
        CreateInstanceMapFileRequest request,
        HttpContext context,
        MediatR.ISender sender,
        bool authEnabled,
        CancellationToken ct)
    {
        // A non-null result from RequireAdmin is the denial response and is returned unchanged
        // before any command is sent. Null lets the write proceed.
        IResult? deny = AppAuthGate.RequireAdmin(context, authEnabled);
        if (deny != null)
        {
            return deny;
        }

        // The command takes a batch of names, so this route wraps the single request name in a
        // one-element array, e.g. Name "a" becomes ["a"]. The value from WriteAuthorResolver is
        // passed as the command's author argument.
        Result<IReadOnlyList<string>> r =
            await sender.Send(new CreateInstanceMapFilesCommand(
                domain,
                branch,
                WriteAuthorResolver.ResolveWriteAuthor(context),
                new[] { request.Name }), ct);

        // Success reads only index 0 of the returned list, so it relies on the command returning
        // at least one entry. That entry is wrapped as {Name} with status 201, and failures go
        // through ToHttpResult.
        return r.IsSuccess
            ? Results.Json(new { Name = r.Value[0] }, statusCode: StatusCodes.Status201Created)
            : r.Error.ToHttpResult();
    }

    private static async Task<IResult> DeleteFile(
        string domain,
        string branch,
        string fileName,
        HttpContext context,
        MediatR.ISender sender,
        bool authEnabled,
        CancellationToken ct)
    {
        IResult? deny = AppAuthGate.RequireAdmin(context, authEnabled);
        if (deny != null)
        {
            return deny;
        }

        Result r = await sender.Send(
            new DeleteInstanceMapFileCommand(
                domain,
                branch,
                WriteAuthorResolver.ResolveWriteAuthor(context),
                fileName), ct);

        // Success yields 204 with no body. Errors are mapped the same way as in the other
        // handlers.
        return r.IsSuccess
            ? Results.NoContent()
            : r.Error.ToHttpResult();
    }

    private static async Task<IResult> GetFileInstances(
        string domain,
        string branch,
        string fileName,
        HttpContext context,
        MediatR.ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // fileName is sent exactly as bound from the route, while branch was decoded on the line
        // above.
        Result<IEnumerable<InstanceMapDefinition>> result =
            await sender.Send(new GetDomainInstanceMapsQuery(domain, branch, fileName), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddFileInstance(
        string domain,
        string branch,
        string fileName,
        AddInstanceMapRequest instanceMap,
        HttpContext context,
        MediatR.ISender sender,
        bool authEnabled,
        CancellationToken ct)
    {
        IResult? deny = AppAuthGate.RequireAdmin(context, authEnabled);
        if (deny != null)
        {
            return deny;
        }

        // The route fileName and the request body are paired into one AddInstanceMapItem. The 201
        // response body is the first definition the command returns.
        Result<IReadOnlyList<InstanceMapDefinition>> r =
            await sender.Send(new AddInstanceMapDefinitionsCommand(
                domain,
                branch,
                WriteAuthorResolver.ResolveWriteAuthor(context),
                new[] { new AddInstanceMapItem(fileName, instanceMap) }), ct);

        return r.IsSuccess
            ? Results.Json(r.Value[0], statusCode: StatusCodes.Status201Created)
            : r.Error.ToHttpResult();
    }

    private static async Task<IResult> GetById(
        string domain,
        string branch,
        string id,
        HttpContext context,
        MediatR.ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        Result<InstanceMapDefinition> result =
            await sender.Send(new GetInstanceMapByIdQuery(domain, branch, id), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateById(
        string domain,
        string branch,
        string id,
        UpdateInstanceMapApiRequest update,
        HttpContext context,
        MediatR.ISender sender,
        bool authEnabled,
        CancellationToken ct)
    {
        IResult? deny = AppAuthGate.RequireAdmin(context, authEnabled);
        if (deny != null)
        {
            return deny;
        }

        // The route id and the patch body form a single InstanceMapUpdateItem. Success returns 200
        // with the first updated definition rather than the whole list.
        Result<IReadOnlyList<InstanceMapDefinition>> result =
            await sender.Send(new UpdateInstanceMapDefinitionsCommand(
                domain,
                branch,
                WriteAuthorResolver.ResolveWriteAuthor(context),
                new[] { new InstanceMapUpdateItem(id, update) }), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveById(
        string domain,
        string branch,
        string id,
        HttpContext context,
        MediatR.ISender sender,
        bool authEnabled,
        CancellationToken ct)
    {
        IResult? deny = AppAuthGate.RequireAdmin(context, authEnabled);
        if (deny != null)
        {
            return deny;
        }

        // The list of strings returned on success is not used, and the client receives only a 204.
        Result<IReadOnlyList<string>> result =
            await sender.Send(new RemoveInstanceMapDefinitionsCommand(
                domain,
                branch,
                WriteAuthorResolver.ResolveWriteAuthor(context),
                new[] { id }), ct);

        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Registers instance-map REST routes on the given route builder under the <c>/app</c> group.
    /// </summary>
    /// <param name="app">The web application.</param>
    /// <param name="configuration">Application configuration.</param>
    /// <returns>The route builder.</returns>
    public static IEndpointRouteBuilder MapAppDomainInstanceMapEndpoints(
        this IEndpointRouteBuilder app,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The flag is a bool captured by value when the routes are mapped, so a later change to
        // configuration does not affect routes already registered.
        bool authEnabled = configuration.IsAuthEnabled();
        RouteGroupBuilder group = app.MapGroup("/app");
        // The group returned by MapDomainInstanceMapEndpoints is discarded, and app is returned
        // instead so callers can chain further mappings.
        MapDomainInstanceMapEndpoints(group, authEnabled);
        return app;
    }
}
