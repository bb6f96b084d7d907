/*
 * Registers the Explorer HTTP API as minimal-API handlers, mostly under an "/app" route group. The
 * handlers cover sources and their node trees, data and statistics queries, folders, visuals, CSV
 * table export, trend-item type metadata and the information tree. Plugin, license and
 * host-settings routes are added through shared helpers. Most handlers pass the request to a
 * MediatR query or command, or to an injected provider or orchestrator, then turn the returned
 * result object into a success response or into the error's own HTTP result through ToHttpResult.
 * When auth is enabled, reading routes get the "UiAccess" policy and changing routes get
 * "UiAdministratorAccess", while the two auth error pages stay anonymous.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Selravo.Core.API;
using Selravo.Core.API.Auth;
using Selravo.Core.API.Errors;
using Selravo.Core.API.OpenApi;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Configuration;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Host.Errors;
using Selravo.Core.Plugins;
using Selravo.Explorer.Application.Data;
using Selravo.Explorer.Application.Sources;
using Selravo.Explorer.Application.Trends;
using Selravo.Core.Host.Licensing;
using Selravo.Core.Host.Plugins;
using Selravo.Explorer.App;
using Selravo.Explorer.Auth;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Validators;

namespace Selravo.Explorer.Endpoints;

/// <summary>
/// Maps Explorer endpoints using minimal API extension methods.
/// </summary>
public static class ExplorerEndpoints
{
    /// <summary>
    /// Resolves the Explorer settings file: the configured <c>Settings</c> directory
    /// (resolved for "Explorer"/"Settings"), made absolute, combined with the settings file name.
    /// </summary>
    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // The raw value is passed on unchanged, including null when the "Settings" key is absent,
        // and the resolver is given the "Explorer"/"Settings" pair to work from.
        var configured = configuration.GetValue<string>("Settings");
        // Path.GetFullPath turns a relative result into an absolute one against the process's
        // current directory, so the returned path does not depend on later working-directory
        // changes.
        var directory = Path.GetFullPath(SelravoPathResolver.Resolve(configured, "Explorer", "Settings"));
        // The file name is fixed, so a resolved directory "/srv/app/settings" yields
        // "/srv/app/settings/settings.config".
        return Path.Combine(directory, "settings.config");
    }

    /// <summary>
    /// Maps all Explorer endpoints. The primary path for Explorer data is <c>/sources</c>.
    /// </summary>
    /// <param name="builder">The endpoint route builder.</param>
    /// <param name="configuration">The application configuration.</param>
    /// <returns>The same route builder so endpoint registration can be chained.</returns>
    public static IEndpointRouteBuilder Map(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // Every route added by the private Map* methods below gets this "/app" prefix, so for
        // example "/{id}" in the sources group becomes "/app/sources/{id}".
        var app = builder.MapGroup("/app");

        // MapSources and MapBrowseNew each create their own "/app/sources" group with a different
        // OpenAPI tag. Their templates do not overlap ("/{id}..." against "/{sourceId}/nodes..."),
        // so both sets of routes live under the same prefix.
        MapSources(app, configuration);
        MapData(app, configuration);
        MapStats(app, configuration);
        MapBrowseNew(app, configuration);
        MapFolders(app, configuration);
        MapVisuals(app, configuration);
        MapTable(app, configuration);
        MapAppTypeMetadata(app, configuration);
        // Plugin and license endpoints receive the root builder rather than the "/app" group, so
        // their paths are not prefixed by it.
        AppPluginEndpoints.MapSelravoPlugins(builder, configuration);
        MapAppInformation(app, configuration);
        LicenseAppEndpoints.MapSelravoLicense(builder, "Explorer", configuration);
        // The host-settings helper receives the auth flag directly instead of reading it itself.
        HostSettingsAppEndpoints.MapHostSettingsEndpoints(app, configuration, configuration.IsAuthEnabled());

        return builder;
    }

    private static void MapData(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // WithTags only groups the routes for OpenAPI; the path becomes "/app/data".
        var dataGroup = app.MapGroup("/data").WithTags("Data");
        MapDataApp(dataGroup, configuration);
    }

    private static void MapAppTypeMetadata(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The auth flag is read once, when the routes are mapped, so a later configuration change
        // does not add or remove the authorization requirement on these routes.
        var authEnabled = configuration.IsAuthEnabled();
        var typesGroup = app.MapGroup("/trend-item-types");
        // This is the only route in the file with CacheOutput, so repeated requests for the type
        // list can be served from the output cache instead of running the query again.
        var list = typesGroup.MapGet("/", async (IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Application.Trends.GetTrendItemTypesQuery(), ct);
            // The same pattern recurs throughout: on success the value is returned as 200 JSON,
            // and on failure the Error chooses its own status and body.
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetTrendItemTypes")
            .WithSummary("List the available trend band-item types with their display schemas.")
            .Produces<Shared.TrendItemTypeResponse[]>(StatusCodes.Status200OK)
            .CacheOutput();
        if (authEnabled)
            list.RequireAuthorization("UiAccess");

        var schema = typesGroup.MapGet("/{type}/schema", async (string type, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Application.Trends.GetTrendItemTypeSchemaQuery(type), ct);
            // On success the schema is already a JSON string and is written as-is with an
            // application/json content type, not serialized again. The null-forgiving operator
            // relies on a successful result carrying a value.
            return result.IsSuccess
                ? Results.Content(result.Value!, "application/json")
                : result.Error.ToHttpResult();
        })
            .WithName("GetTrendItemTypeSchema")
            .WithSummary("Get the attribute-driven display schema for a trend band-item type.")
            .Produces<System.Text.Json.JsonElement>(StatusCodes.Status200OK);
        if (authEnabled)
            schema.RequireAuthorization("UiAccess");
    }

    private static void MapAppInformation(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The provider call is synchronous, so this handler needs no async lambda or cancellation
        // token.
        var info = app.MapGet("/information/visuals", (VisualConfigurationProvider provider) =>
            Results.Ok(provider.GetInformationNodes()))
            .WithName("GetInformationVisuals")
            .WithSummary("Get the information tree of all folders and visuals.")
            .Produces<InformationNode[]>(StatusCodes.Status200OK);
        if (configuration.IsAuthEnabled()) info.RequireAuthorization("UiAccess");
    }

    /// <summary>
    /// Auth-independent error-path pages: <c>/auth/access-denied</c> for a signed-in user who is not
    /// permitted, and <c>/auth/error</c> for a failed sign-in. Anonymous by design, so that an
    /// unauthorized user is not redirected back to the login in a loop.
    /// </summary>
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder builder)
    {
        builder.MapGet("/auth/access-denied", () =>
                SelravoErrorPageResults.Page(StatusCodes.Status403Forbidden,
                    "You are signed in, but your account is not permitted to open this page.", StatusCodes.Status200OK))
            .AllowAnonymous();
        // The nullable message has no route segment, so it binds from the query string, as in
        // "/auth/error?message=...". When it is absent, the fixed fallback text is shown.
        builder.MapGet("/auth/error", (string? message) =>
                SelravoErrorPageResults.Page(StatusCodes.Status401Unauthorized,
                    message ?? "An unknown error occurred while signing in.", StatusCodes.Status200OK))
            .AllowAnonymous();
        return builder;
    }


    private static void MapBrowseNew(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The "/sources" prefix is shared with MapSources, but the "Browse" tag keeps these node
        // routes separate in OpenAPI. The "/nodes" group gives the cross-source search its
        // "/app/nodes/search" path.
        var sourcesGroup = app.MapGroup("/sources").WithTags("Browse");
        var crossSourceGroup = app.MapGroup("/nodes").WithTags("Browse");
        MapBrowseApp(sourcesGroup, crossSourceGroup, configuration);
    }

    private static void MapBrowseApp(
        IEndpointRouteBuilder sourcesGroup,
        IEndpointRouteBuilder crossSourceGroup,
        IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();

        // Root nodes have no parent, so this route has no node segment and asks the orchestrator
        // for the children of a null parent.
        var browse = sourcesGroup.MapGet("/{sourceId}/nodes", async (
            string sourceId,
            BrowsableSourceOrchestrator orchestrator,
            CancellationToken ct) =>
        {
            // The null parent stands for the source root. The "!" only silences the non-nullable
            // annotation on the parameter.
            var result = await orchestrator.GetChildrenAsync(sourceId, parentId: null!, ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetRootNodesApp")
            .WithSummary("Get root-level children of a source.")
            .Produces<SourceNode[]>(StatusCodes.Status200OK);
        if (authEnabled)
            browse.RequireAuthorization("UiAccess");

        // The node id arrives base64url-encoded so that ids containing '/' or other characters
        // that break a path fit into one route segment. The WithTsClient metadata records this
        // encoding for client generation. For example, node id "a/b" (bytes 61 2F 62) is sent as
        // "YS9i".
        var children = sourcesGroup.MapGet("/{sourceId}/nodes/{nodeId}/children", async (
            string sourceId,
            string nodeId,
            BrowsableSourceOrchestrator orchestrator,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            string decoded;
            try
            {
                // Malformed base64url input throws here. Encoding.UTF8.GetString replaces invalid
                // byte sequences instead of throwing, so in practice only the decode step reaches
                // the catch.
                byte[] decodedBytes = WebEncoders.Base64UrlDecode(nodeId);
                decoded = System.Text.Encoding.UTF8.GetString(decodedBytes);
            }
            catch (Exception ex)
            {
                // A bad id is a client error, so it is logged only at Debug level and answered
                // with 400 instead of reaching the orchestrator.
                loggerFactory
                    .CreateLogger("Selravo.Explorer.Endpoints.Browse")
                    .LogDebug(ex, "Invalid base64url nodeId {NodeId} for source {SourceId}", nodeId, sourceId);
                return Results.BadRequest("Invalid nodeId encoding.");
            }

            var result = await orchestrator.GetChildrenAsync(sourceId, decoded, ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetNodeChildrenApp")
            .WithTsClient(new Dictionary<string, string> { ["nodeId"] = "base64url" })
            .WithSummary("Get children of a specific node.")
            .Produces<SourceNode[]>(StatusCodes.Status200OK);
        if (authEnabled)
            children.RequireAuthorization("UiAccess");

        // ValidateBody attaches validation of the bound SourceSearchRequest to this route. The
        // result is a paged search result confined to one source.
        var searchSource = sourcesGroup.MapPost("/{sourceId}/nodes/search", async (
            string sourceId,
            [Microsoft.AspNetCore.Mvc.FromBody] SourceSearchRequest req,
            BrowsableSourceOrchestrator orchestrator,
            CancellationToken ct) =>
        {
            var result = await orchestrator.SearchAsync(sourceId, req, ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("SearchNodesApp")
            .WithSummary("Search nodes within a source.")
            .Produces<SearchResultPage<SourceNode>>(StatusCodes.Status200OK)
            .ValidateBody<SourceSearchRequest>();
        if (authEnabled)
            searchSource.RequireAuthorization("UiAccess");

        // The same request type drives the search across all sources that the orchestrator treats
        // as active, giving one group per source.
        var searchAll = crossSourceGroup.MapPost("/search", async (
            [Microsoft.AspNetCore.Mvc.FromBody] SourceSearchRequest req,
            BrowsableSourceOrchestrator orchestrator,
            CancellationToken ct) =>
        {
            // SearchAllAsync returns its groups directly rather than a result object, so this
            // route has no error mapping and always answers 200.
            var results = await orchestrator.SearchAllAsync(req, ct);
            return Results.Ok(results);
        })
            .WithName("SearchAllNodesApp")
            .WithSummary("Search nodes across all active sources.")
            .Produces<SourceSearchGroup[]>(StatusCodes.Status200OK)
            .ValidateBody<SourceSearchRequest>();
        if (authEnabled)
            searchAll.RequireAuthorization("UiAccess");
    }

    private static void MapDataApp(IEndpointRouteBuilder group, IConfiguration configuration)
    {
        // The query is sent as a POST so the request can travel as a JSON body; the body is a
        // single object, not an array.
        var get = group.MapPost("/", async ([Microsoft.AspNetCore.Mvc.FromBody] GetDataQueryRequest request, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Data.GetDataQuery(request), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetDataApp")
            .WithSummary("Historical/aggregated data query. Body is a single GetDataQueryRequest object (NOT an array).")
            .Produces<GetDataQueryResponse>(StatusCodes.Status200OK)
            .ValidateBody<GetDataQueryRequest>();
        if (configuration.IsAuthEnabled())
            get.RequireAuthorization("UiAccess");
    }

    private static void MapFolders(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var foldersGroup = app.MapGroup("/folders").WithTags("Folders");
        MapFoldersApp(foldersGroup, configuration);
    }

    private static void MapFoldersApp(IEndpointRouteBuilder group, IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();

        // GetFolders is synchronous and returns the whole folder list with no paging.
        var list = group.MapGet("/", (VisualConfigurationProvider provider) => Results.Ok(provider.GetFolders()))
            .WithName("GetFoldersApp")
            .WithSummary("Get all folders.")
            .Produces<Folder[]>(StatusCodes.Status200OK);
        if (authEnabled)
            list.RequireAuthorization("UiAccess");

        var get = group.MapGet("/{id}", async (string id, VisualConfigurationProvider provider, CancellationToken ct) =>
        {
            var f = await provider.GetFolderAsync(id, ct);
            // A null folder from the provider becomes a bare 404 with no problem body.
            return f != null ? Results.Ok(f) : Results.NotFound();
        })
            .WithName("GetFolderApp")
            .WithSummary("Get a folder by id.")
            .Produces<Folder>(StatusCodes.Status200OK);
        if (authEnabled)
            get.RequireAuthorization("UiAccess");

        var add = group.MapPost("/", async (
            [Microsoft.AspNetCore.Mvc.FromBody] AddFolderRequest req,
            VisualConfigurationProvider provider,
            CancellationToken ct) =>
        {
            // Only the path string from the request is used, and the provider builds the folder
            // hierarchy from it.
            var result = await provider.AddFolderAsync(req.Path, ct);

            return result.IsSuccess
                ? Results.Created($"/app/folders/{result.Value!.Id}", result.Value)
                : result.Error.ToHttpResult();
        })
            .WithName("AddFolderApp")
            .WithSummary("Create a folder hierarchy from a path string.")
            .Produces<Folder>(StatusCodes.Status201Created)
            .ValidateBody<AddFolderRequest>();
        if (authEnabled)
            add.RequireAuthorization("UiAdministratorAccess");

        var update = group.MapPut("/{id}", async (
            string id,
            [Microsoft.AspNetCore.Mvc.FromBody] UpdateFolderRequest req,
            VisualConfigurationProvider provider,
            CancellationToken ct) =>
        {
            // The new name and the new parent id are passed together; the provider decides how a
            // rename, a move or both are applied.
            var result = await provider.UpdateFolderAsync(id, req.Name, req.ParentId, ct);

            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        })
            .WithName("UpdateFolderApp")
            .WithSummary("Rename or re-parent a folder.")
            .Produces<Folder>(StatusCodes.Status200OK)
            .ValidateBody<UpdateFolderRequest>();
        if (authEnabled)
            update.RequireAuthorization("UiAdministratorAccess");

        var remove = group.MapDelete("/{id}", async (string id, VisualConfigurationProvider provider, CancellationToken ct) =>
        {
            // Refusing to delete a folder, such as one that is not empty, is reported through the
            // provider's error result rather than checked here.
            var result = await provider.DeleteFolderAsync(id, ct);

            return result.IsSuccess
                ? Results.NoContent()
                : result.Error.ToHttpResult();
        })
            .WithName("DeleteFolderApp")
            .WithSummary("Delete an empty folder.")
            .Produces(StatusCodes.Status204NoContent);
        if (authEnabled)
            remove.RequireAuthorization("UiAdministratorAccess");
    }

    private static void MapSources(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var sourcesGroup = app.MapGroup("/sources").WithTags("Sources");
        MapSourcesApp(sourcesGroup, configuration);
    }

    private static void MapSourcesApp(IEndpointRouteBuilder group, IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();

        // Reading routes in this group need "UiAccess", and changing routes further down need
        // "UiAdministratorAccess".
        var list = group.MapGet("/", async (IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.GetSourcesQuery(), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetSourcesApp")
            .WithSummary("Get all registered sources.")
            .Produces<Shared.Source[]>(StatusCodes.Status200OK);
        if (authEnabled)
            list.RequireAuthorization("UiAccess");

        // In ASP.NET Core routing a literal segment outranks a parameter, so GET
        // "/app/sources/status" reaches this handler rather than GetSourceApp with id "status".
        var statusList = group.MapGet("/status", async (IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.GetSourcesStatusQuery(), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetSourcesStatusApp")
            .WithSummary("Get live runtime state for every source.")
            .Produces<SourceStatus[]>(StatusCodes.Status200OK);
        if (authEnabled)
            statusList.RequireAuthorization("UiAccess");

        var get = group.MapGet("/{id}", async (string id, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.GetSourceDetailsQuery(id), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetSourceApp")
            .WithSummary("Get the full source projection (id, name, type, details).")
            .Produces<Shared.Source>(StatusCodes.Status200OK);
        if (authEnabled)
            get.RequireAuthorization("UiAccess");

        // The "/metrics" suffix keeps this route apart from "/{id}", so both can coexist in the
        // group.
        var metrics = group.MapGet("/{id}/metrics", async (string id, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.GetSourceMetricsQuery(id), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetSourceMetricsApp")
            .WithSummary("Get one source's current measurements: tags in trends, live subscriptions and last read.")
            .Produces<SourceMetrics>(StatusCodes.Status200OK);
        if (authEnabled)
            metrics.RequireAuthorization("UiAccess");

        var add = group.MapPost("/", async ([Microsoft.AspNetCore.Mvc.FromBody] AddSourceRequest body, IMediator mediator, CancellationToken ct) =>
        {
            // Only the type, name and details from the body are passed on. The
            // RefuseMissingOrChangedType and RefuseUnknownAuthMode filters run on the request
            // before this point. The 201 Location uses the new source's Id.
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.AddSourceCommand(body.Type, body.Name, body.Details), ct);
            return result.IsSuccess ? Results.Created($"/app/sources/{result.Value!.Id}", result.Value) : result.Error.ToHttpResult();
        })
            .WithName("AddSourceApp")
            .WithSummary("Create a source (admin-only). The plugin is named by type, which is required and cannot be changed later; any details.$type is ignored.")
            .Produces<Shared.Source>(StatusCodes.Status201Created)
            .RefuseMissingOrChangedType()
            .RefuseUnknownAuthMode()
            .ValidateBody<AddSourceRequest>();
        if (authEnabled)
            add.RequireAuthorization("UiAdministratorAccess");

        // The route id and the body are joined into one UpdateSourceRequest and validated by hand,
        // so the id is checked together with the body fields. This is why the route has no
        // ValidateBody call.
        var update = group.MapPut("/{id}", async (
            string id,
            [Microsoft.AspNetCore.Mvc.FromBody] UpdateSourceBody body,
            [Microsoft.AspNetCore.Mvc.FromServices] FluentValidation.IValidator<UpdateSourceRequest> validator,
            IMediator mediator,
            CancellationToken ct) =>
        {
            var req = new UpdateSourceRequest(id, body.Name, body.Details);
            var validation = await validator.ValidateAsync(req, ct);
            if (!validation.IsValid)
            {
                // Failures are grouped by property, so two messages on "Name" become {"Name":
                // [first, second]}. They are returned as a validation problem with status 422
                // rather than the default 400.
                var errors = validation.Errors
                    .GroupBy(e => e.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray());
                return Results.ValidationProblem(errors, statusCode: StatusCodes.Status422UnprocessableEntity);
            }

            // The validated request object is itself the MediatR request, so the command that was
            // checked is the one that runs.
            var result = await mediator.Send(req, ct);
            // Failures go through UpdateFailure rather than straight to ToHttpResult, so one
            // specific secret error can be reported against the details field it concerns.
            return result.IsSuccess ? Results.NoContent() : UpdateFailure(result.Error);
        })
            .WithName("UpdateSourceApp")
            .WithSummary("Rename and/or update a source's details (admin-only).")
            .Produces(StatusCodes.Status204NoContent)
            .RefuseMissingOrChangedType()
            .RefuseUnknownAuthMode();
        if (authEnabled)
            update.RequireAuthorization("UiAdministratorAccess");

        // The confirm flag binds from the query string. Null and false both trigger the reference
        // check, and only an explicit "?confirm=true" skips it.
        var remove = group.MapDelete("/{id}", async (string id, bool? confirm, IMediator mediator, VisualConfigurationProvider visuals, CancellationToken ct) =>
        {
            if (confirm != true)
            {
                var ids = await visuals.GetReferencingVisualIdsAsync(id, ct);
                // With no referencing visuals the delete goes ahead without confirmation.
                // Otherwise a 409 is returned listing the referencing visual ids, and nothing is
                // deleted.
                if (ids.Count > 0)
                {
                    return Results.Conflict(new DeleteSourceConflict(
                        $"Source '{id}' is referenced by {ids.Count} visual(s). Pass ?confirm=true to delete anyway; referencing trends will become unavailable.",
                        ids));
                }
            }

            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.DeleteSourceCommand(id), ct);
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        })
            .WithName("DeleteSourceApp")
            .WithSummary("Delete a source; 409 with conflict body if referenced by saved visuals (pass ?confirm=true to force).")
            .Produces(StatusCodes.Status204NoContent)
            .Produces<DeleteSourceConflict>(StatusCodes.Status409Conflict);
        if (authEnabled)
            remove.RequireAuthorization("UiAdministratorAccess");

        // SetEnabledRequest is a complex type with no binding attribute, so minimal APIs bind it
        // from the JSON body.
        var setEnabled = group.MapPatch("/{id}/enabled", async (string id, SetEnabledRequest body, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.SetSourceEnabledCommand(id, body.Enabled, false), ct);
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        })
            .WithName("SetSourceEnabledApp")
            .WithSummary("Enable (deploy) or disable (undeploy) a source.")
            .Produces(StatusCodes.Status204NoContent);
        if (authEnabled)
            setEnabled.RequireAuthorization("UiAdministratorAccess");

        // Only the id is sent; the command handler decides whether the source may be redeployed,
        // for example whether it is enabled.
        var redeploy = group.MapPost("/{id}/redeploy", async (string id, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Sources.RedeploySourceCommand(id), ct);
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        })
            .WithName("RedeploySourceApp")
            .WithSummary("Force a fresh deploy of an enabled source.")
            .Produces(StatusCodes.Status204NoContent);
        if (authEnabled)
            redeploy.RequireAuthorization("UiAdministratorAccess");
    }

    /// <summary>
    /// The error key carries a field address after a fixed prefix and a colon. The key
    /// "Error.SourceSecretMovedIdentityProvider:x.y" yields the address "x.y", which is reported as
    /// "details.x.y". Any other key is mapped normally.
    /// </summary>
    private static IResult UpdateFailure(Error error)
    {
        const string movedIdentityProviderKey = "Error.SourceSecretMovedIdentityProvider";
        // The comparison is ordinal and includes the colon, so a key that only starts with the
        // same words but has no separator is not treated as this case.
        if (!error.Key.StartsWith(movedIdentityProviderKey + ":", StringComparison.Ordinal))
            return error.ToHttpResult();

        // The slice skips the prefix plus one character for the colon and keeps the rest as the
        // address.
        var address = error.Key[(movedIdentityProviderKey.Length + 1)..];
        return SecretUpdate.MovedIdentityProviderResult($"details.{address}");
    }

    private static void MapStats(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var statsGroup = app.MapGroup("/stats").WithTags("Stats");
        MapStatsApp(statsGroup, configuration);
    }

    private static void MapStatsApp(IEndpointRouteBuilder group, IConfiguration configuration)
    {
        // Statistics use a POST body like the data query, and ValidateBody checks the
        // GetStatsQueryRequest before the query is sent.
        var stats = group.MapPost("/", async ([Microsoft.AspNetCore.Mvc.FromBody] GetStatsQueryRequest request, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Data.GetStatsQuery(request), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("GetStatsApp")
            .WithSummary("Get accurate per-reference aggregates (min/max/avg/count) over a time range.")
            .Produces<GetStatsQueryResponse>(StatusCodes.Status200OK)
            .ValidateBody<GetStatsQueryRequest>();
        if (configuration.IsAuthEnabled())
            stats.RequireAuthorization("UiAccess");
    }

    private static void MapTable(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var tableGroup = app.MapGroup("/table").WithTags("Table");

        MapTableApp(tableGroup, configuration);
    }

    private static void MapTableApp(IEndpointRouteBuilder group, IConfiguration configuration)
    {
        var export = group.MapPost("/export/csv", async (
            [Microsoft.AspNetCore.Mvc.FromBody] GetExportQueryRequest request,
            RawDataOrchestrator rawOrchestrator,
            HttpResponse response,
            CancellationToken ct) =>
        {
            // All item references from every request are flattened into one list, so the raw data
            // is gathered in a single pass rather than once per request.
            var requests = request.Requests;
            var refs = requests.SelectMany(r => r.ItemReferences).ToList();
            var data = new List<ItemReferenceTableTVQList>(refs.Count);

            // Min and Max on the requests run only when there is at least one reference, which
            // implies at least one request, so they never meet an empty sequence here.
            if (refs.Count > 0)
            {
                // The range covers every request: requests for 10:00–11:00 and 10:30–12:00 gather
                // 10:00–12:00. TableDataHelper.ConvertToRows then receives the original requests
                // alongside the data.
                var streams = rawOrchestrator.Gather(refs, requests.Min(r => r.Start), requests.Max(r => r.End), ct);
                // A gather failure returns before any status, header or body is written, so the
                // error result can still set its own response.
                if (!streams.IsSuccess)
                    return streams.Error.ToHttpResult();

                foreach (var stream in streams.Value!)
                {
                    var values = new List<TVQBase>();
                    // Each stream is read completely into memory before the next one is started,
                    // so the whole export is held in memory until the rows are built.
                    await foreach (var tvq in stream.Points.WithCancellation(ct))
                        values.Add(tvq);
                    data.Add(new ItemReferenceTableTVQList(stream.Reference, values));
                }
            }

            // With no references, data stays empty, and rows are still built and a CSV is still
            // written from the requests and headers.
            var rows = TableDataHelper.ConvertToRows(requests, data);
            // The status, content type and attachment header have to be set before anything is
            // written to the body, because headers are sent once the body starts.
            response.StatusCode = StatusCodes.Status200OK;
            response.ContentType = "text/csv; charset=utf-8";
            response.Headers.ContentDisposition = new StringValues("attachment; filename=\"export.csv\"");

            await TableDataHelper.WriteCsvAsync(response.Body, request.Headers, request.Requests, rows, ct);
            // The CSV has already been written to the response stream, so Results.Empty adds
            // nothing more to the response.
            return Results.Empty;
        })
            .WithName("ExportTableCsvApp")
            .WithSummary("Export table data as a CSV file.")
            .ValidateBody<GetExportQueryRequest>()
            .ProducesProblem(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status200OK, contentType: "text/csv");

        if (configuration.IsAuthEnabled())
            export.RequireAuthorization("UiAccess");
    }

    private static void MapVisuals(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var visualsGroup = app.MapGroup("/visuals").WithTags("Visuals");
        MapVisualsApp(visualsGroup, configuration);
    }

    private static void MapVisualsApp(RouteGroupBuilder visualsGroup, IConfiguration configuration)
    {
        // Getting a visual needs "UiAccess", while adding, updating and deleting need
        // "UiAdministratorAccess".
        var authEnabled = configuration.IsAuthEnabled();

        // Get visual by id
        var get = visualsGroup.MapGet("/{id}", async (string id, VisualConfigurationProvider provider, CancellationToken ct) =>
        {
            var v = await provider.GetVisualAsync(id, ct);
            // A missing visual gives a bare 404, the same as a missing folder.
            return v is not null ? Results.Ok(v) : Results.NotFound();
        })
            .WithName("GetVisualApp")
            .WithSummary("Get a visual configuration by id.")
            .Produces<TrendVisual>(StatusCodes.Status200OK);
        if (authEnabled)
            get.RequireAuthorization("UiAccess");

        // Add visual
        var add = visualsGroup.MapPost("/", async ([Microsoft.AspNetCore.Mvc.FromBody] TrendVisual visual, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Trends.AddVisualCommand(visual), ct);
            // The command returns only the new id string, which is used both in the Location path
            // and as the response body.
            return result.IsSuccess ? Results.Created($"/app/visuals/{result.Value}", result.Value) : result.Error.ToHttpResult();
        })
            .WithName("AddVisualApp")
            .WithSummary("Create a visual configuration. Returns the new visual id string.")
            .Produces<string>(StatusCodes.Status201Created);
        if (authEnabled)
            add.RequireAuthorization("UiAdministratorAccess");

        // Update visual
        var update = visualsGroup.MapPut("/{id}", async (string id, [Microsoft.AspNetCore.Mvc.FromBody] TrendVisual visual, IMediator mediator, CancellationToken ct) =>
        {
            var result = await mediator.Send(new Selravo.Explorer.Application.Trends.UpdateVisualCommand(id, visual), ct);
            // On success the body is the visual id string, not the updated visual.
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .WithName("UpdateVisualApp")
            .WithSummary("Update a visual configuration. Returns the visual id string.")
            .Produces<string>(StatusCodes.Status200OK);
        if (authEnabled)
            update.RequireAuthorization("UiAdministratorAccess");

        // Delete visual
        var del = visualsGroup.MapDelete("/{id}", async (string id, IMediator mediator, CancellationToken ct) =>
        {
            // Deleting goes through MediatR, while getting a visual reads the provider directly.
            var result = await mediator.Send(new Selravo.Explorer.Application.Trends.DeleteVisualCommand(id), ct);
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        })
            .WithName("DeleteVisualApp")
            .WithSummary("Delete a visual configuration.")
            .Produces(StatusCodes.Status204NoContent);
        if (authEnabled)
            del.RequireAuthorization("UiAdministratorAccess");
    }
}
