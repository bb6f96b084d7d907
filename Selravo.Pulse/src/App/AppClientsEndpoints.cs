/*
 * Maps six minimal-API routes for the OAuth client catalog onto the caller's route builder. Each
 * handler sends a MediatR request through ISender and turns the returned Result into an HTTP
 * response. Every route requires the "UiAdministratorAccess" policy and is excluded from API
 * description. Request bodies are copied into ClientDto before sending, and results are reshaped
 * into ClientCatalogRow or ClientDetailDto so the secret appears only where a handler passes it
 * through.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Selravo.Pulse.Application.Clients;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.App;

/// <summary>
/// Global configuration endpoints for OAuth clients in Selravo Pulse.
///
/// GET /app/clients               — id + config per client (no secret).
/// GET /app/clients/{id}          — config; the secret only for administrators.
/// POST /app/clients              — add, returns ClientDetailDto with its secret.
/// PUT /app/clients/{id}          — update config.
/// DELETE /app/clients/{id}       — remove from catalog.
/// POST /app/clients/{id}/rotate-secret — rotate secret, returns ClientDetailDto.
/// </summary>
public static class AppClientsEndpoints
{
    /// <summary>
    /// Returns the same builder it received, so route registration can be chained; route paths are
    /// relative to whatever prefix the group carries.
    /// </summary>
    public static IEndpointRouteBuilder MapAppClients(this IEndpointRouteBuilder group)
    {
        group.MapGet("/clients", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientsQuery(), cancellationToken);
            // Any failure here becomes a 500 carrying the error message, including a not-found
            // error, unlike the write routes, which use ToHttpResult.
            if (!result.IsSuccess)
                return Results.Problem(detail: result.Error.Message, statusCode: 500);

            // The last constructor argument is always null, so list rows never expose a client
            // secret whatever the caller's role.
            var rows = result.Value
                .Select(dto => new ClientCatalogRow(
                    dto.ClientId, dto.GrantTypes, dto.Scopes, dto.RedirectUris,
                    dto.Audiences, dto.TokenExpiry, dto.RefreshTokenExpiry,
                    dto.Enabled, null))
                .ToList();

            return Results.Ok(rows);
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        group.MapGet("/clients/{id}", async (string id, HttpContext ctx, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientQuery(id), cancellationToken);
            // Only ErrorType.NotFound maps to a bodiless 404; every other error code falls through
            // to a 500 with the error message.
            if (!result.IsSuccess)
                return result.Error.ErrorCode == ErrorType.NotFound
                    ? (IResult)Results.NotFound()
                    : Results.Problem(detail: result.Error.Message, statusCode: 500);

            var dto = result.Value;
            // This role check is separate from the route policy: a caller who passes
            // "UiAdministratorAccess" but lacks the "pulse:administrator" role gets the config
            // with a null secret.
            var isAdmin = ctx.User.IsInRole("pulse:administrator");
            return Results.Ok(new ClientDetailDto(
                dto.ClientId, dto.GrantTypes, dto.Scopes, dto.RedirectUris,
                dto.Audiences, dto.TokenExpiry, dto.RefreshTokenExpiry,
                dto.Enabled, isAdmin ? dto.ClientSecret : null));
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        group.MapPost("/clients", async ([FromBody] ClientInputDto request, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // On create, the client id comes from the request body, unlike PUT, where it comes
            // from the route.
            var dto = new ClientDto
            {
                ClientId = request.ClientId,
                GrantTypes = request.GrantTypes,
                Scopes = request.Scopes,
                RedirectUris = request.RedirectUris,
                Audiences = request.Audiences,
                TokenExpiry = request.TokenExpiry,
                RefreshTokenExpiry = request.RefreshTokenExpiry,
                Enabled = request.Enabled
            };

            // The stored client, including its secret, comes back from the command result rather
            // than from the request.
            var result = await sender.Send(new AddClientCommand(dto), cancellationToken);
            if (!result.IsSuccess)
                return result.Error.ToHttpResult();

            var created = result.Value;
            var detail = new ClientDetailDto(
                created.ClientId, created.GrantTypes, created.Scopes,
                created.RedirectUris, created.Audiences,
                created.TokenExpiry, created.RefreshTokenExpiry,
                created.Enabled, created.ClientSecret);

            // The Location path is a literal rather than built from the group prefix, so it must
            // be kept in step with where this group is mounted.
            return Results.Created($"/app/clients/{created.ClientId}", detail);
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        group.MapPut("/clients/{id}", async (string id, [FromBody] ClientInputDto request, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // ClientId is taken from the route, so a body id is ignored: PUT /clients/abc with
            // body ClientId "xyz" sends an update for "abc" with ClientId "abc".
            var updates = new ClientDto
            {
                ClientId = id,
                GrantTypes = request.GrantTypes,
                Scopes = request.Scopes,
                RedirectUris = request.RedirectUris,
                Audiences = request.Audiences,
                TokenExpiry = request.TokenExpiry,
                RefreshTokenExpiry = request.RefreshTokenExpiry,
                Enabled = request.Enabled
            };

            var result = await sender.Send(new UpdateClientCommand(id, updates), cancellationToken);
            // Success returns 200 with no body; failures map through ToHttpResult, as with delete
            // and rotate.
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        group.MapDelete("/clients/{id}", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Removes the client by route id and returns nothing on success.
            var result = await sender.Send(new DeleteClientCommand(id), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        group.MapPost("/clients/{id}/rotate-secret", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new RotateClientSecretCommand(id), cancellationToken);
            if (!result.IsSuccess)
                return result.Error.ToHttpResult();

            var dto = result.Value;
            // The rotated secret is returned unconditionally in this response, without the role
            // check applied on GET.
            var detail = new ClientDetailDto(
                dto.ClientId, dto.GrantTypes, dto.Scopes, dto.RedirectUris,
                dto.Audiences, dto.TokenExpiry, dto.RefreshTokenExpiry,
                dto.Enabled, dto.ClientSecret);

            return Results.Ok(detail);
        })
        .RequireAuthorization("UiAdministratorAccess")
        .ExcludeFromDescription();

        // Returning the builder lets the caller keep adding routes to the same group.
        return group;
    }
}
