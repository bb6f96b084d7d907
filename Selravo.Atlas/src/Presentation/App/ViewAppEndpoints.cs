/*
 * Serves create, read, update and delete for saved views in a domain under /app, turning each HTTP
 * call into a MediatR query or command and each Result into an HTTP response. Reads rely on the
 * UiAccess endpoint policy when auth is on. Writes are marked AllowAnonymous and instead call
 * AppAuthGate.RequireAdmin inside the handler, returning its response whenever it yields one.
 * MapAppViewEndpoints reads the auth flag and mounts everything on an /app group.
 */
using Selravo.Atlas.Auth;
using Selravo.Atlas.Application.V2.Views;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

public static class ViewAppEndpoints
{
    /// <summary>
    /// Maps the View CRUD endpoints onto the given route group. Reads require the UI access
    /// policy when auth is enabled; mutations pass the admin gate and delegate to the
    /// CreateView/UpdateView/DeleteView v2 MediatR commands.
    /// </summary>
    public static RouteGroupBuilder MapViewEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // ExcludeFromDescription keeps each of these routes out of the generated API description.
        var list = group.MapGet("/domains/{domain}/views", ListViews)
            .ExcludeFromDescription();
        if (authEnabled)
            list.RequireAuthorization("UiAccess");

        // The :guid constraint means a non-GUID id does not match this route at all, so GetView is
        // only invoked with a parsed Guid.
        var get = group.MapGet("/domains/{domain}/views/{id:guid}", GetView)
            .ExcludeFromDescription();
        if (authEnabled)
            get.RequireAuthorization("UiAccess");

        // The mutation lambdas capture authEnabled because the handler needs it at request time
        // for the admin gate. AllowAnonymous stops endpoint-level authorization from applying, so
        // for these routes the check happens inside the handler.
        group.MapPost("/domains/{domain}/views", (string domain, CreateViewRequest body, MediatR.ISender sender, HttpContext context, CancellationToken ct) =>
                CreateView(domain, body, sender, context, authEnabled, ct))
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPatch("/domains/{domain}/views/{id:guid}", (string domain, Guid id, UpdateViewRequest body, MediatR.ISender sender, HttpContext context, CancellationToken ct) =>
                UpdateView(domain, id, body, sender, context, authEnabled, ct))
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapDelete("/domains/{domain}/views/{id:guid}", (string domain, Guid id, MediatR.ISender sender, HttpContext context, CancellationToken ct) =>
                DeleteView(domain, id, sender, context, authEnabled, ct))
            .ExcludeFromDescription()
            .AllowAnonymous();

        return group;
    }

    static async Task<IResult> ListViews(string domain, MediatR.ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new ListViewsQuery(domain), ct);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value.Select(v => v.ToResponse()).ToList())
            : result.Error.ToHttpResult();
    }

    static async Task<IResult> GetView(string domain, Guid id, MediatR.ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetViewQuery(id), ct);
        if (result.IsFailure)
            return result.Error.ToHttpResult();

        // The query is keyed by id only, so enforce the domain from the route here to
        // keep the scoped handler's contract local to the endpoints layer.
        if (!string.Equals(result.Value.Domain, domain, StringComparison.OrdinalIgnoreCase))
        {
            // The domain match is case-insensitive. For example, a view stored with Domain "Sales"
            // is served at /domains/sales/views/{id}, while one stored under "hr" gets this 404
            // with the same not-found problem type the rest of the API uses.
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: 404,
                title: "Not Found",
                type: "https://problems.example/errors/not-found",
                detail: $"View '{id}' was not found in domain '{domain}'.");
        }

        return Microsoft.AspNetCore.Http.Results.Ok(result.Value.ToResponse());
    }

    static async Task<IResult> CreateView(string domain, CreateViewRequest body, MediatR.ISender sender, HttpContext context, bool authEnabled, CancellationToken ct)
    {
        // RequireAdmin returns null when the caller may proceed and an IResult otherwise.
        // Returning that result before building the command means a refused request never reaches
        // MediatR.
        var gate = AppAuthGate.RequireAdmin(context, authEnabled);
        if (gate is not null)
            return gate;

        // On success the created view is returned as JSON with status 201 instead of the 200 used
        // by the other handlers.
        var result = await sender.Send(new CreateViewCommand(domain, body.Name, body.Cypher), ct);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Json(result.Value.ToResponse(), statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    static async Task<IResult> UpdateView(string domain, Guid id, UpdateViewRequest body, MediatR.ISender sender, HttpContext context, bool authEnabled, CancellationToken ct)
    {
        var gate = AppAuthGate.RequireAdmin(context, authEnabled);
        if (gate is not null)
            return gate;

        // The command carries the id and the new name and query text from the body; the route's
        // domain is not part of it.
        var result = await sender.Send(new UpdateViewCommand(id, body.Name, body.Cypher), ct);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value.ToResponse())
            : result.Error.ToHttpResult();
    }

    static async Task<IResult> DeleteView(string domain, Guid id, MediatR.ISender sender, HttpContext context, bool authEnabled, CancellationToken ct)
    {
        var gate = AppAuthGate.RequireAdmin(context, authEnabled);
        if (gate is not null)
            return gate;

        // On success the response is 204 with no body.
        var result = await sender.Send(new DeleteViewCommand(id), ct);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Mounts the View endpoints under the /app group.
    /// </summary>
    public static IEndpointRouteBuilder MapAppViewEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        // A fresh /app group is created here, so the routes above end up as
        // /app/domains/{domain}/views and /app/domains/{domain}/views/{id}.
        MapViewEndpoints(app.MapGroup("/app"), authEnabled);
        return app;
    }
}
