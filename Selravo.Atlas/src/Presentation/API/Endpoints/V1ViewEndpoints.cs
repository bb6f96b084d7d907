/*
 * Maps create, read, update and delete routes for saved views nested under a domain, and forwards
 * each one to MediatR. Views are fetched by id alone, so the get, patch and delete routes compare
 * the stored view's domain with the route domain, ignoring case, and answer 404 on a mismatch. A
 * view therefore never shows up, or is changed, through another domain's URL. Patch and delete run
 * that lookup first and send their own command only after it passes. Handler failures become HTTP
 * results through ToHttpResult, and successes are mapped to ViewResponse.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.V2.Views;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.Endpoints;

public static class V1ViewEndpoints
{
    public static void MapV1ViewEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Auth, the v1 document group and the tag are set once on this group and apply to all five
        // routes.
        var v1 = app.MapGroup("/api/v1/domains/{domain}/views")
            .WithGroupName("v1")
            .WithTags("Domain / Views")
            .RequireAtlasApiAuth(configuration);

        v1.MapGet("/", async (string domain, ISender sender, CancellationToken ct) =>
            {
                // The route domain is sent as given. Each returned view is projected to its
                // response shape, and the list is materialised before it is written as 200.
                var result = await sender.Send(new ListViewsQuery(domain), ct);
                return result.IsSuccess
                    ? Results.Ok(result.Value.Select(v => v.ToResponse()).ToList())
                    : result.Error.ToHttpResult();
            })
            .WithName("V1ListViews")
            .WithSummary("List saved views for a domain")
            .Produces<IReadOnlyList<ViewResponse>>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status404NotFound);

        // The guid constraint keeps a non-guid id from matching this route at all, so that case
        // never reaches the handler.
        v1.MapGet("/{id:guid}", async (string domain, Guid id, ISender sender, CancellationToken ct) =>
            {
                var result = await sender.Send(new GetViewQuery(id), ct);
                if (result.IsFailure)
                {
                    return result.Error.ToHttpResult();
                }

                // Example: a view stored under domain "Sales" and requested through
                // /domains/sales/views/{id} matches and returns 200. Requested through
                // /domains/hr/views/{id}, it yields this 404 problem, the same status as an
                // unknown id.
                return !string.Equals(result.Value.Domain, domain, StringComparison.OrdinalIgnoreCase)
                    ? Results.Problem($"View '{id}' was not found in domain '{domain}'.", statusCode: 404,
                        title: "Not Found", type: "https://docs.example/errors/not-found")
                    : Results.Ok(result.Value.ToResponse());
            })
            .WithName("V1GetView")
            .WithSummary("Get a saved view by ID")
            .Produces<ViewResponse>()
            .ProducesProblem(404);

        v1.MapPost("/",
                async (string domain, [FromBody] CreateViewRequest body, ISender sender, CancellationToken ct) =>
                {
                    // Domain comes from the route, and name and cypher come from the body. Any
                    // check on them is left to the handler, whose failure becomes the HTTP result;
                    // success is 201 JSON without a Location header.
                    var result = await sender.Send(new CreateViewCommand(domain, body.Name, body.Cypher), ct);
                    return result.IsSuccess
                        ? Results.Json(result.Value.ToResponse(), statusCode: StatusCodes.Status201Created)
                        : result.Error.ToHttpResult();
                })
            .WithName("V1CreateView")
            .WithSummary("Create a new saved view")
            .Produces<ViewResponse>(StatusCodes.Status201Created)
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        v1.MapPatch("/{id:guid}",
                async (string domain, Guid id, [FromBody] UpdateViewRequest body, ISender sender,
                    CancellationToken ct) =>
                {
                    // This lookup has to run before the update. UpdateViewCommand takes only the
                    // id, so without it a view belonging to any domain could be changed through
                    // this route.
                    var existing = await sender.Send(new GetViewQuery(id), ct);
                    if (existing.IsFailure)
                    {
                        return existing.Error.ToHttpResult();
                    }

                    if (!string.Equals(existing.Value.Domain, domain, StringComparison.OrdinalIgnoreCase))
                    {
                        return Results.Problem($"View '{id}' was not found in domain '{domain}'.", statusCode: 404,
                            title: "Not Found", type: "https://docs.example/errors/not-found");
                    }

                    // Name and Cypher are forwarded unchanged, so the handler decides how an
                    // absent field is treated in a partial update.
                    var result = await sender.Send(new UpdateViewCommand(id, body.Name, body.Cypher), ct);
                    return result.IsSuccess
                        ? Results.Ok(result.Value.ToResponse())
                        : result.Error.ToHttpResult();
                })
            .WithName("V1UpdateView")
            .WithSummary("Partially update a saved view (rename and/or new cypher)")
            .Produces<ViewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        v1.MapDelete("/{id:guid}", async (string domain, Guid id, ISender sender, CancellationToken ct) =>
            {
                // Same guard as patch. DeleteViewCommand carries only the id, so this domain check
                // is what keeps deletes inside the route's domain.
                var existing = await sender.Send(new GetViewQuery(id), ct);
                if (existing.IsFailure)
                {
                    return existing.Error.ToHttpResult();
                }

                if (!string.Equals(existing.Value.Domain, domain, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Problem($"View '{id}' was not found in domain '{domain}'.", statusCode: 404,
                        title: "Not Found", type: "https://docs.example/errors/not-found");
                }

                // Success returns 204 with no body; a failure here is still mapped through
                // ToHttpResult, even though the view was found just before.
                var result = await sender.Send(new DeleteViewCommand(id), ct);
                return result.IsSuccess
                    ? Results.NoContent()
                    : result.Error.ToHttpResult();
            })
            .WithName("V1DeleteView")
            .WithSummary("Delete a saved view")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(StatusCodes.Status404NotFound);
    }
}
