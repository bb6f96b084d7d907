/*
 * Registers minimal-API routes under /app/ for reading and changing the entity types of a domain
 * or a library on a given branch. Each handler decodes the branch route value, sends one MediatR
 * query or command, and turns the returned result into an HTTP response: a success status, or the
 * error mapped by ToHttpResult. Read routes get the "UiAccess" policy only when authEnabled is
 * true. Write routes are marked AllowAnonymous and instead call AppAuthGate.RequireAdmin inside
 * the handler, then resolve a write author from the request. Batch commands are sent one-element
 * arrays, and the handler answers with the first element of the result.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Libraries.Nodes;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// /app/ route handlers for entity types. Maps (kind, name) tuples to
/// AddXxxEntityTypesCommand / UpdateXxxEntityTypesCommand / RemoveXxxEntityTypesCommand,
/// returning the persisted NodeDefinition.
/// </summary>
public static class EntityTypeAppEndpoints
{
    /// <summary>
    /// The authEnabled flag has two uses: it decides whether the read routes get a policy, and it
    /// is passed to RequireAdmin in every write handler. The builder is returned so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapEntityTypeAppEndpoints(
        this IEndpointRouteBuilder app, bool authEnabled)
    {
        // Every route below inherits the {branch} and {domain} placeholders, which bind by name to
        // the handler parameters of the same name.
        var domainGroup = app.MapGroup("/app/branches/{branch}/domains/{domain}/entity-types");
        var domainList = domainGroup.MapGet("",
            async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                // Only branch is passed through RouteSegmentDecoder. The handler value is replaced
                // with whatever it returns for the "branch" key before the query is built. The
                // domain and name values are used as bound.
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                var r = await sender.Send(new GetDomainNodesQuery(domain, branch), ct);
                // On success the query value is serialized with 200 OK. Any failure goes through
                // ToHttpResult, which picks the status.
                return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
            }).ExcludeFromDescription();
        var domainGet = domainGroup.MapGet("/{name}",
            async (string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                var r = await sender.Send(new GetDomainNodeQuery(domain, branch, name), ct);
                return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
            }).ExcludeFromDescription();

        // The policy is attached to the two read endpoints only, not the group. When authEnabled
        // is false, these GETs need no authentication.
        if (authEnabled)
        {
            domainList.RequireAuthorization("UiAccess");
            domainGet.RequireAuthorization("UiAccess");
        }
        // AllowAnonymous makes the authorization middleware skip this endpoint, so the admin check
        // inside the handler is the only gate on the write.
        domainGroup.MapPost("",
            async (string domain, string branch,
                   [FromBody] AddEntityTypeRequest request,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                // A non-null result means the caller was refused, and it is returned as is. The
                // check runs before decoding and before the command, so nothing is sent for a
                // refused request.
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                // The author is resolved from the request context and travels with the command, so
                // the persisted change records who made it.
                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                // The command takes a batch, so the single request body is wrapped in a
                // one-element array.
                var r = await sender.Send(new AddDomainEntityTypesCommand(domain, branch, author,
                    new[] { request }), ct);
                // The result list has one entry for each request sent, so index 0 is the created
                // entity type. It is returned as JSON with status 201 and no Location header.
                return r.IsSuccess ? Results.Json(r.Value[0], statusCode: 201) : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        // PATCH takes the name from the route and the changes from the body. The two are paired in
        // an EntityTypeUpdateItem, because the update command takes a list of such items.
        domainGroup.MapPatch("/{name}",
            async (string domain, string branch, string name,
                   [FromBody] UpdateNodeApiRequest update,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new UpdateDomainEntityTypesCommand(domain, branch, author,
                    new[] { new EntityTypeUpdateItem(name, update) }), ct);
                // Success returns 200 with the single updated entity type, taken from index 0 of
                // the one-item batch.
                return r.IsSuccess ? Results.Ok(r.Value[0]) : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        // DELETE sends the name as a one-element array to the batch remove command. On success it
        // answers 204 with no body.
        domainGroup.MapDelete("/{name}",
            async (string domain, string branch, string name,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new RemoveDomainEntityTypesCommand(domain, branch, author,
                    new[] { name }), ct);
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // PUT links an existing property to the entity type. Both names come from the route and
        // there is no request body. Success returns 204.
        domainGroup.MapPut("/{name}/properties/{property}",
            async (string domain, string branch, string name, string property,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                // The attach command takes a single entity type and property, not a batch, so
                // nothing is wrapped in an array here.
                var r = await sender.Send(new AttachDomainEntityTypePropertyCommand(domain, branch, author, name, property), ct);
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        // This route reuses the PUT path, and the HTTP verb alone tells detach apart from attach.
        // It also answers 204 on success.
        domainGroup.MapDelete("/{name}/properties/{property}",
            async (string domain, string branch, string name, string property,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new DetachDomainEntityTypePropertyCommand(domain, branch, author, name, property), ct);
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // This group mirrors the domain routes above but addresses a library. Each handler sends
        // the Library variant of the same query or command, with the same status codes and auth
        // rules.
        var libGroup = app.MapGroup("/app/branches/{branch}/libraries/{library}/entity-types");
        var libList = libGroup.MapGet("",
            async (string library, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                // As on the domain side, only the branch segment is decoded, and the library and
                // name values are used as bound.
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                var r = await sender.Send(new GetLibraryNodesQuery(library, branch), ct);
                return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
            }).ExcludeFromDescription();
        var libGet = libGroup.MapGet("/{name}",
            async (string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                var r = await sender.Send(new GetLibraryNodeQuery(library, branch, name), ct);
                return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
            }).ExcludeFromDescription();

        // The policy applies only to the two library GETs. The library write routes rely on
        // RequireAdmin, just like the domain ones.
        if (authEnabled)
        {
            libList.RequireAuthorization("UiAccess");
            libGet.RequireAuthorization("UiAccess");
        }
        libGroup.MapPost("",
            async (string library, string branch,
                   [FromBody] AddEntityTypeRequest request,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                // The same admin gate as the domain POST. It must stay first in the handler
                // because the endpoint is marked AllowAnonymous.
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new AddLibraryEntityTypesCommand(library, branch, author,
                    new[] { request }), ct);
                // Index 0 is the single created library entity type, returned with status 201.
                return r.IsSuccess ? Results.Json(r.Value[0], statusCode: 201) : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        libGroup.MapPatch("/{name}",
            async (string library, string branch, string name,
                   [FromBody] UpdateNodeApiRequest update,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new UpdateLibraryEntityTypesCommand(library, branch, author,
                    new[] { new EntityTypeUpdateItem(name, update) }), ct);
                // Returns 200 with the one updated item from the single-item batch.
                return r.IsSuccess ? Results.Ok(r.Value[0]) : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        libGroup.MapDelete("/{name}",
            async (string library, string branch, string name,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new RemoveLibraryEntityTypesCommand(library, branch, author,
                    new[] { name }), ct);
                // A successful remove answers 204 with no body.
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // Attaches a property to a library entity type. Both names come from the route, and the
        // handler returns 204 on success.
        libGroup.MapPut("/{name}/properties/{property}",
            async (string library, string branch, string name, string property,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new AttachLibraryEntityTypePropertyCommand(library, branch, author, name, property), ct);
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();
        // Detaches the property. It shares the path of the PUT above, and the verb selects the
        // command.
        libGroup.MapDelete("/{name}/properties/{property}",
            async (string library, string branch, string name, string property,
                   HttpContext context, ISender sender, CancellationToken ct) =>
            {
                var denied = AppAuthGate.RequireAdmin(context, authEnabled);
                if (denied is not null) return denied;
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

                var author = WriteAuthorResolver.ResolveWriteAuthor(context);
                var r = await sender.Send(new DetachLibraryEntityTypePropertyCommand(library, branch, author, name, property), ct);
                return r.IsSuccess ? Results.NoContent() : r.Error.ToHttpResult();
            })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // The caller's builder is returned unchanged apart from the added routes, so this call can
        // be chained with other Map calls.
        return app;
    }
}
