/*
 * Maps the app-facing library HTTP routes under /app/libraries and turns each request into a
 * MediatR command or query, then turns the returned Result into an HTTP response. Failures go out
 * through ToHttpResult, and successes are wrapped in small private records or passed through.
 * Handlers that write first call AppAuthGate.RequireAdmin and return its response when it is
 * non-null. The authEnabled flag is read from configuration in MapAppLibraryEndpoints, then
 * decides both the UiAccess policy on read routes and the admin check inside the write handlers.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;
using Selravo.Atlas.Auth;

namespace Selravo.Atlas.Presentation.App;

public static class LibraryAppEndpoints
{
    /// <summary>
    /// Read routes get the "UiAccess" policy only when authEnabled is true, and carry no policy
    /// otherwise. Write routes are marked AllowAnonymous, so access to them is decided inside each
    /// handler by RequireAdmin, which receives authEnabled through the lambda closure.
    /// </summary>
    public static RouteGroupBuilder MapLibraryEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var getAll = group.MapGet("", (ISender sender, CancellationToken ct, string? branch) => GetAllLibraries(sender, ct, branch))
            .ExcludeFromDescription();
        if (authEnabled) getAll.RequireAuthorization("UiAccess");

        group.MapPost("", (AppCreateLibraryRequest request, ISender sender, HttpContext context, CancellationToken ct) => CreateLibrary(request, sender, context, authEnabled, ct))
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPost("/import/inspect", (HttpContext context, ISender sender, CancellationToken ct, [FromQuery] string? branch) => InspectImport(context, sender, authEnabled, ct, branch))
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPost("/import", (HttpContext context, ISender sender, CancellationToken ct, [FromQuery] string? branch, [FromQuery(Name = "name")] string[]? name) => ImportLibraries(context, sender, authEnabled, ct, branch, name))
            .ExcludeFromDescription()
            .AllowAnonymous();

        // These two are bound as method groups, and their handlers take no branch parameter, so a
        // branch query value is not passed on.
        var info = group.MapGet("/{library}", GetLibraryInfo)
            .ExcludeFromDescription();
        if (authEnabled) info.RequireAuthorization("UiAccess");

        var dependencies = group.MapGet("/{library}/dependencies", GetLibraryDependencies)
            .ExcludeFromDescription();
        if (authEnabled) dependencies.RequireAuthorization("UiAccess");

        var export = group.MapGet("/{library}/export", (string library, ISender sender, CancellationToken ct, [FromQuery] string? branch) => ExportLibrary(library, sender, ct, branch))
            .ExcludeFromDescription();
        if (authEnabled) export.RequireAuthorization("UiAccess");

        group.MapPut("/{library}", (string library, AppUpdateDomainRequest request, HttpContext context, ISender sender, CancellationToken ct, [FromQuery] string? branch) =>
                UpdateLibrary(library, request, context, sender, authEnabled, ct, branch))
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapDelete("/{library}", (string library, HttpContext context, ISender sender, CancellationToken ct, [FromQuery] string? branch) => DeleteLibrary(library, context, sender, authEnabled, ct, branch))
            .ExcludeFromDescription()
            .AllowAnonymous();

        return group;
    }

    /// <summary>
    /// Only the body's Description is sent with the update. The response's IsReadOnly comes from
    /// SystemLibraries.IsReadOnly on the returned name, and the description is returned without
    /// NullIfEmpty, unlike the list and detail reads.
    /// </summary>
    private static async Task<IResult> UpdateLibrary(
        string library,
        AppUpdateDomainRequest request,
        HttpContext context,
        ISender sender,
        bool authEnabled,
        CancellationToken ct,
        string? branch)
    {
        var authFailure = AppAuthGate.RequireAdmin(context, authEnabled);
        if (authFailure is not null) return authFailure;

        // The author is resolved from the HttpContext, so it does not depend on anything in the
        // request body.
        var result = await sender.Send(
            new UpdateLibraryCommand(library, request.Description, branch, WriteAuthorResolver.ResolveWriteAuthor(context)),
            ct);

        if (result.IsFailure) return result.Error.ToHttpResult();

        return Results.Ok(new LibraryDetail(
            result.Value.Library,
            result.Value.Description,
            SystemLibraries.IsReadOnly(result.Value.Library)));
    }

    private static async Task<IResult> GetAllLibraries(ISender sender, CancellationToken ct, [FromQuery] string? branch = null)
    {
        var result = await sender.Send(new GetAllLibrariesQuery(branch), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();

        // NullIfEmpty maps a "" description to null, so clients see null for both a missing and an
        // empty description.
        var items = result.Value.Select(l => new LibraryListItem(
            l.Name,
            NullIfEmpty(l.Description),
            l.IsReadOnly)).ToList();

        return Results.Ok(items);
    }

    private static async Task<IResult> CreateLibrary(
        AppCreateLibraryRequest request,
        ISender sender,
        HttpContext context,
        bool authEnabled,
        CancellationToken ct)
    {
        var authFailure = AppAuthGate.RequireAdmin(context, authEnabled);
        if (authFailure is not null) return authFailure;

        // The with expression overwrites whatever CreatedBy ToCommand produced, so the creator
        // always comes from the request context.
        var result = await sender.Send(request.ToCommand() with { CreatedBy = WriteAuthorResolver.ResolveWriteAuthor(context) }, ct);

        if (result.IsFailure) return result.Error.ToHttpResult();

        // The Location path is built from the name in the request, while the body carries the name
        // returned by the command.
        return Results.Created($"/app/libraries/{request.Name}", new CreateLibraryResult(result.Value.Name));
    }

    private static async Task<IResult> InspectImport(
        HttpContext context, ISender sender, bool authEnabled, CancellationToken ct, string? branch)
    {
        var authFailure = AppAuthGate.RequireAdmin(context, authEnabled);
        if (authFailure is not null) return authFailure;

        // ReadArchiveAsync yields either an archive or a ready failure response. Once readFailure
        // is null the archive is treated as present, which is why it is passed with the
        // null-forgiving operator below.
        var (archive, readFailure) = await ModelImportEndpointSupport.ReadArchiveAsync(context, ct);
        if (readFailure is not null) return readFailure;

        var result = await sender.Send(new Application.Import.InspectModelImportQuery(
            Application.Import.ImportScope.Library, branch, archive!), ct);

        return result.IsFailure ? result.Error.ToHttpResult() : Results.Ok(ModelImportEndpointSupport.ToDto(result.Value));
    }

    private static async Task<IResult> ImportLibraries(
        HttpContext context, ISender sender, bool authEnabled, CancellationToken ct, string? branch, string[]? name)
    {
        var authFailure = AppAuthGate.RequireAdmin(context, authEnabled);
        if (authFailure is not null) return authFailure;

        var (archive, readFailure) = await ModelImportEndpointSupport.ReadArchiveAsync(context, ct);
        if (readFailure is not null) return readFailure;

        // Repeated name query values such as ?name=a&name=b bind into one array. When none are
        // given, an empty array is sent instead of null.
        var result = await sender.Send(new Application.Import.ImportModelCommand(
            Application.Import.ImportScope.Library, branch, archive!, name ?? [], WriteAuthorResolver.ResolveWriteAuthor(context)), ct);

        return result.IsFailure ? result.Error.ToHttpResult() : Results.Ok(ModelImportEndpointSupport.ToDto(result.Value));
    }

    private static async Task<IResult> GetLibraryInfo(string library, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetLibraryInfoQuery(library), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();

        return Results.Ok(new LibraryDetail(
            result.Value.Name,
            NullIfEmpty(result.Value.Description),
            result.Value.IsReadOnly));
    }

    private static async Task<IResult> GetLibraryDependencies(string library, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetLibraryDependenciesQuery(library), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();

        return Results.Ok(result.Value);
    }

    private static async Task<IResult> ExportLibrary(string library, ISender sender, CancellationToken ct, [FromQuery] string? branch = null)
    {
        var result = await sender.Send(new Application.Export.ExportModelQuery(
            Application.Export.ExportScope.Library, library, branch), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();

        // Passing the file name makes the response a zip download named after the export result.
        return Results.File(result.Value.Content, "application/zip", result.Value.FileName);
    }

    private static async Task<IResult> DeleteLibrary(string library, HttpContext context, ISender sender, bool authEnabled, CancellationToken ct, [FromQuery] string? branch = null)
    {
        var authFailure = AppAuthGate.RequireAdmin(context, authEnabled);
        if (authFailure is not null) return authFailure;

        var result = await sender.Send(new DeleteLibraryCommand(library, branch, WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();

        // When the command reports Deleted, the response is 204 with no body. Otherwise the
        // library was blocked by dependents and a problem response is built.
        if (result.Value.Deleted)
        {
            return Results.NoContent();
        }

        // Dependents are counted by exact Kind string. For example, kinds library, domain and
        // domain give libraryCount 1 and domainCount 2 for the error message. A dependent of any
        // other kind is in neither count but still appears in the list below.
        var libraryCount = result.Value.Dependents.Count(d => d.Kind == "library");
        var domainCount = result.Value.Dependents.Count(d => d.Kind == "domain");
        var error = LibraryErrors.LibraryHasDependents(library, libraryCount, domainCount);

        // The message of the LibraryErrors error becomes the problem text, while the target and
        // the full dependent list carry the details.
        return V1Problems.DeleteBlocked(
            new DeleteBlockedTarget(library, "library"),
            result.Value.Dependents.Select(d => new DeleteBlockedDependent(
                d.Id,
                d.Name,
                d.Kind,
                d.ReferenceType)).ToList(),
            error.Message);
    }

    /// <summary>
    /// Only null and "" become null. A whitespace-only string is returned unchanged.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    public static IEndpointRouteBuilder MapAppLibraryEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // The flag is evaluated once, when routes are mapped, and each route lambda captures the
        // resulting bool. A later configuration change does not affect routes that are already
        // mapped.
        var authEnabled = configuration.IsAuthEnabled();
        var group = app.MapGroup("/app/libraries");
        MapLibraryEndpoints(group, authEnabled);
        return app;
    }

    /// <summary>Library entry in the unified library list.</summary>
    private sealed record LibraryListItem(string Name, string? Description, bool IsReadOnly);

    /// <summary>Library detail.</summary>
    private sealed record LibraryDetail(string Name, string? Description, bool IsReadOnly);

    /// <summary>Result of creating a library.</summary>
    private sealed record CreateLibraryResult(string Name);
}
