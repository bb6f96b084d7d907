/*
 * Registers three read-only message endpoints on the route builder, each requiring the
 * UiAdministratorAccess policy and hidden from API descriptions. Each handler sends a MediatR
 * query and turns the result into an HTTP response: the overview as returned, the paged list
 * mapped to catalog rows, and a single message as its stored JSON.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Pulse.Application.Messages;

namespace Selravo.Pulse.App;

public static class AppMessagesEndpoints
{
    private const int DefaultTake = 100;
    private const int MaxTake = 500;

    public static IEndpointRouteBuilder MapAppMessages(this IEndpointRouteBuilder group)
    {
        group.MapGet("/messages/overview", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetMessagesOverviewQuery(), cancellationToken);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : Results.Problem(statusCode: MaxTake, detail: result.Error.Message);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapGet("/messages", async ([FromServices] ISender sender, int? skip, int? take, CancellationToken cancellationToken) =>
        {
            // A null or negative skip becomes 0, so the query never gets a negative offset.
            var safeSkip = Math.Max(0, skip ?? 0);
            // A missing take defaults to 100, and any value is held to 0..500; for example,
            // take=2000 gives 500 and take=-3 gives 0.
            var safeTake = Math.Clamp(take ?? DefaultTake, 0, MaxTake);

            var result = await sender.Send(new GetMessagesQuery(safeSkip, safeTake), cancellationToken);
            if (!result.IsSuccess)
            {
                return Results.Problem(statusCode: MaxTake, detail: result.Error.Message);
            }

            var rows = result.Value!.Select(MessageCatalogRowMapper.ToRow).ToList();
            return Results.Ok(rows);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapGet("/messages/{id}", async ([FromRoute] string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetMessageQuery(id), cancellationToken);
            if (!result.IsSuccess)
            {
                // Only a NotFound error becomes a bare 404; any other failure is reported as a
                // problem response carrying the error message.
                return result.Error.ErrorCode == Selravo.Core.Domain.Abstractions.ErrorType.NotFound
                    ? Results.NotFound()
                    : Results.Problem(statusCode: MaxTake, detail: result.Error.Message);
            }

            // The payload is held as UTF-8 bytes and is sent back verbatim with a JSON content
            // type, without being deserialized and serialized again.
            var json = System.Text.Encoding.UTF8.GetString(result.Value!.PayloadJson);
            return Results.Text(json, "application/json");
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        return group;
    }
}
