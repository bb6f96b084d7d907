/*
 * Exposes user management over HTTP as an extension that maps seven routes onto a caller-supplied
 * route group. Each handler turns the request into a MediatR query or command, sends it through
 * ISender, and maps the returned Result into an HTTP response. Access is enforced twice: by a
 * named authorization policy on each route, and inside some handlers by comparing the caller's
 * name-identifier claim with the route id. All routes are excluded from the API description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Shared.Users;
using Selravo.Pulse.Extensions;

namespace Selravo.Pulse.App;

public static class AppUsersEndpoints
{
    /// <summary>
    /// Serves two purposes: the role checked on the caller when reading a single user, and the only
    /// entry placed in a response's role list when a user's IsAdministrator flag is true.
    /// </summary>
    private const string AdministratorRole = "pulse:administrator";

    /// <summary>
    /// Returns the same builder it was given, so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapAppUsers(this IEndpointRouteBuilder group)
    {
        group.MapGet("/users", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            Result<List<UserDto>> result = await sender.Send(new GetUsersQuery(), cancellationToken);

            // Any failure of the list query becomes a 500 response, with the error message as its
            // title.
            if (!result.IsSuccess)
                return Results.Problem(detail: null, statusCode: StatusCodes.Status500InternalServerError, title: result.Error.Message);

            // IsAdministrator is compared with true, so both null and false produce an empty role
            // list.
            List<UserCatalogRow> rows = result.Value!.Select(dto => new UserCatalogRow(
                dto.Id,
                dto.Username,
                dto.Firstname,
                dto.Lastname,
                dto.IsAdministrator == true ? [AdministratorRole] : []
            )).ToList();

            return Results.Ok(rows);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapGet("/users/{id}", async (string id, HttpContext ctx, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            string? callerUserId = ctx.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            // Non-administrators may read only their own record. If the caller has no
            // name-identifier claim, callerUserId is null and never equals the bound route string,
            // so the request is forbidden.
            if (!ctx.User.IsInRole(AdministratorRole) && callerUserId != id)
                return Results.Forbid();

            Result<UserDto> result = await sender.Send(new GetUserQuery(id), cancellationToken);

            if (!result.IsSuccess)
            {
                // Only NotFound maps to 404. Every other error code becomes a 500 response.
                return result.Error.ErrorCode == ErrorType.NotFound
                    ? Results.NotFound()
                    : Results.Problem(detail: null, statusCode: StatusCodes.Status500InternalServerError, title: result.Error.Message);
            }

            UserDto dto = result.Value!;

            // Unlike the catalog rows, the detail also carries the creation time and the external
            // logins. A null login collection becomes an empty list.
            UserDetailDto detail = new(
                dto.Id,
                dto.Username,
                dto.Firstname,
                dto.Lastname,
                dto.IsAdministrator == true ? [AdministratorRole] : [],
                dto.CreatedAt,
                dto.ExternalLogins?.Select(el => new ExternalLoginRow(el.Provider, el.Key)).ToList() ?? []
            );

            return Results.Ok(detail);
        }).RequireAuthorization("UiAccess").ExcludeFromDescription();

        group.MapPost("/users/{id}/password", async (
            string id,
            [FromBody] PasswordChangeRequest request,
            HttpContext ctx,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            string? callerUserId = ctx.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            // Only the user whose id is in the route may change their password here, even when the
            // caller is an administrator. The old password is forwarded so the command can check
            // it.
            if (callerUserId != id)
                return Results.Forbid();

            Result result = await sender.Send(new UpdateUserPasswordCommand(id, request.OldPassword, request.NewPassword), cancellationToken);

            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).RequireAuthorization("UiAccess").ExcludeFromDescription();

        group.MapPost("/users/{id}/reset-password", async (
            string id,
            [FromBody] ResetPasswordRequest request,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            // Unlike the password change above, no old password is needed and there is no caller
            // comparison. Access rests only on the administrator policy.
            Result result = await sender.Send(new ResetUserPasswordCommand(id, request.NewPassword), cancellationToken);

            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapPost("/users", async (
            [FromBody] UserInputDto request,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            // Missing first or last names become empty strings, and a missing administrator flag
            // becomes false.
            UserDto command = new()
            {
                Username = request.Username,
                Firstname = request.FirstName ?? string.Empty,
                Lastname = request.LastName ?? string.Empty,
                Password = request.Password,
                IsAdministrator = request.IsAdministrator ?? false,
            };

            Result<UserDto> result = await sender.Send(new AddUserCommand(command), cancellationToken);

            if (!result.IsSuccess)
                return result.Error.ToHttpResult();

            UserDto dto = result.Value!;

            UserDetailDto detail = new(
                dto.Id,
                dto.Username,
                dto.Firstname,
                dto.Lastname,
                dto.IsAdministrator == true ? [AdministratorRole] : [],
                dto.CreatedAt,
                []
            );

            // The Location header is built from the id the command returned. The new user has no
            // external logins yet, so an empty list is sent.
            return Results.Created($"/app/users/{dto.Id}", detail);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapPut("/users/{id}", async (
            string id,
            [FromBody] UserInputDto request,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            // Only the names and the administrator flag are copied from the body. Username and
            // Password from the same input type are not passed on when updating.
            UserDto command = new()
            {
                Id = id,
                Firstname = request.FirstName ?? string.Empty,
                Lastname = request.LastName ?? string.Empty,
                IsAdministrator = request.IsAdministrator ?? false,
            };

            Result result = await sender.Send(new UpdateUserCommand(id, command), cancellationToken);

            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapDelete("/users/{id}", async (
            string id,
            HttpContext ctx,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            string? callerUserId = ctx.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            // Callers cannot delete their own account. Together with the administrator policy,
            // this means an administrator can only remove other users.
            if (callerUserId == id)
                return Results.Forbid();

            Result result = await sender.Send(new DeleteUserCommand(id), cancellationToken);

            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Body for the self-service password change. Both values are passed unchanged to the update
    /// command.
    /// </summary>
    public sealed record PasswordChangeRequest(string OldPassword, string NewPassword);
    public sealed record ResetPasswordRequest(string NewPassword);
}
