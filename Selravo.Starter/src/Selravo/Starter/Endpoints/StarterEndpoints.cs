/*
 * Exposes the starter's HTTP API under an /app route group by turning each request into a MediatR
 * query or command and turning its result back into an HTTP response. Map is the entry point: it
 * creates the group, hands it to the MapStacks, MapServices, MapProcesses, MapTypes and MapConfig
 * helpers, then adds the host settings endpoints to the same group. Every handler here follows one
 * shape: build a request from route values and the bound body, await ISender.Send, then on success
 * pick a status code and on failure let Error.ToHttpResult choose the response. Handlers keep no
 * shared state; everything they use arrives through minimal API parameter binding.
 * ResolveSettingsFilePath stands apart and only derives the settings.config path from
 * configuration.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Selravo.Core.API.Errors;
using Selravo.Core.API.OpenApi;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Application.Config;
using Selravo.Starter.Application.Types;
using Selravo.Starter.App;
using Selravo.Starter.Configuration;
using Selravo.Starter.Application.Processes;
using Selravo.Starter.Application.Services;
using Selravo.Starter.Application.Stacks;

namespace Selravo.Starter.Endpoints;

/// <summary>
/// Holds only static route registration and thin handlers; the real work lives in whatever MediatR
/// handlers receive the queries and commands sent from here.
/// </summary>
public static class StarterEndpoints
{
    /// Request body for PATCH .../services/{id}/active.
    private sealed record SetActiveRequest(bool Active);
    /// <summary>
    /// Body for POST /stacks; Name goes to CreateStackCommand exactly as received, so trimming,
    /// emptiness and uniqueness checks happen downstream, not in this file.
    /// </summary>
    private sealed record CreateStackRequest(string Name);
    /// <summary>
    /// Body for PATCH /stacks/{stackId}; like CreateStackRequest, Name is forwarded untouched and
    /// any validation is left to the command handler.
    /// </summary>
    private sealed record UpdateStackRequest(string Name);

    /// <summary>
    /// Registers GET and PUT on /config inside the group passed in, so with the /app prefix from
    /// Map the full path is /app/config.
    /// </summary>
    private static void MapConfig(RouteGroupBuilder app)
    {
        // The explicit Func cast fixes the delegate signature that minimal APIs inspect for
        // binding: ISender comes from the service container and CancellationToken from the
        // request's abort token.
        app.MapGet("/config", (Func<ISender, CancellationToken, Task<IResult>>)GetConfig)
            .WithName("GetConfig")
            .WithTags("Config")
            .WithSummary("Get current configuration")
            .WithDescription(
                "Returns the raw JSON content of services.config.")
            .WithResponseDescription(StatusCodes.Status200OK, "Raw JSON configuration string")
            .Produces<string>(StatusCodes.Status200OK);

        // Binding the body to JsonElement means any well-formed JSON document is accepted at this
        // layer; malformed JSON fails body binding before SaveConfig runs, while structural checks
        // belong to the command handler.
        app.MapPut("/config", (Func<JsonElement, ISender, CancellationToken, Task<IResult>>)SaveConfig)
            .WithName("SaveConfig")
            .WithTags("Config")
            .WithSummary("Save configuration")
            .WithDescription(
                "Validates and persists the provided JSON as services.config. Triggers " +
                "process reconciliation automatically via the configuration reload token.")
            .WithResponseDescription(StatusCodes.Status204NoContent, "Configuration saved")
            .WithResponseDescription(StatusCodes.Status400BadRequest, "Invalid JSON or invalid structure")
            .Accepts<JsonElement>(contentType: "application/json")
            .Produces(StatusCodes.Status204NoContent)
              .Produces<Selravo.Core.Domain.Abstractions.Error>(StatusCodes.Status400BadRequest);
    }

    /// <summary>
    /// Returns result.Value as is; unlike GetService it does not parse the value into a JsonNode
    /// first, matching the Produces&lt;string&gt; metadata declared for this route.
    /// </summary>
    private static async Task<IResult> GetConfig(ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetConfigQuery(), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Takes the body as a JsonElement so it can be forwarded as text without binding it to any
    /// typed model.
    /// </summary>
    private static async Task<IResult> SaveConfig(
        [FromBody] JsonElement body,
        ISender sender,
        CancellationToken ct)
    {
        // GetRawText yields the JSON text of the element as received, so SaveConfigCommand carries
        // the document as a string rather than a parsed object.
        var result = await sender.Send(
            new SaveConfigCommand(body.GetRawText()), ct);

        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// The bootstrap settings file path: the <c>Settings</c> value resolved
    /// through StarterPaths, normalized to an absolute directory and joined
    /// with settings.config.
    /// </summary>
    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // Reads the Settings key (null when absent) and passes it, together with the key name, to
        // StarterPaths.Resolve, which produces the directory to use.
        var path = StarterPaths.Resolve(configuration.GetValue<string>("Settings"), "Settings");
        // GetFullPath anchors a relative result to the process's current directory; for example
        // "data" with a working directory of /srv becomes /srv/data.
        var absolutePath = Path.GetFullPath(path);
        // Continuing the example, the returned file path is /srv/data/settings.config.
        return Path.Combine(absolutePath, "settings.config");
    }

    /// <summary>
    /// Registers the two process control routes, both addressed by the service id taken from the
    /// {id} route segment.
    /// </summary>
    private static void MapProcesses(RouteGroupBuilder api)
    {
        // POST with no body; the only input is the id, so RestartProcess binds just the route
        // value, the sender and the cancellation token.
        api.MapPost("/services/{id}/restart",
                (Func<string, ISender, CancellationToken, Task<IResult>>)RestartProcess)
            .WithName("RestartProcess")
            .WithTags("Processes")
            .WithSummary("Restart a managed process")
            .WithDescription(
                "Stops the process if running, clears any suspension counters, and starts " +
                "it again, addressing the service by its svc_ id. Idempotent: restart on an " +
                "inactive process is a silent no-op. Emits an activity entry with " +
                "source=ManualRestart on success.")
              .WithResponseDescription(StatusCodes.Status204NoContent,
                "Process restarted successfully (or no-op on inactive)")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No service with that id")
              .Produces(StatusCodes.Status204NoContent)
              .Produces<Error>(StatusCodes.Status404NotFound);

        // PATCH whose JSON body binds to SetActiveRequest; the {id} segment and the body's Active
        // flag are combined into one command.
        api.MapPatch("/services/{id}/active",
                (Func<string, SetActiveRequest, ISender, CancellationToken, Task<IResult>>)
                    SetProcessActive)
            .WithName("SetProcessActive")
            .WithTags("Processes")
            .WithSummary("Set process active state")
            .WithDescription(
                "Enables or disables a managed process by its svc_ id. The change is " +
                "persisted to services.config through the locked atomic write path " +
                "immediately. Idempotent: setting Active to its current value is a " +
                "silent no-op.")
              .WithResponseDescription(StatusCodes.Status204NoContent,
                "State updated successfully (or no-op when already in requested state)")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No service with that id")
              .Accepts<SetActiveRequest>(contentType: "application/json")
              .Produces(StatusCodes.Status204NoContent)
              .Produces<Error>(StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Sends the id exactly as it appears in the route; a successful result maps to 204 with no
    /// body, any error goes through ToHttpResult.
    /// </summary>
    private static async Task<IResult> RestartProcess(string id, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new RestartProcessCommand(id), ct);
        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// The request parameter is bound from the JSON body because of FromBody, while id comes from
    /// the route template by name.
    /// </summary>
    private static async Task<IResult> SetProcessActive(
        string id,
        [FromBody] SetActiveRequest request,
        ISender sender,
        CancellationToken ct)
    {
        // Only request.Active is read from the body, so any other properties a client sends are
        // not used by this endpoint.
        var result = await sender.Send(new SetProcessActiveCommand(id, request.Active), ct);
        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Registers the service CRUD routes; three use /services/{id}, while creation is nested under
    /// /stacks/{stackId}/services/{type} because it needs both a stack and a type.
    /// </summary>
    private static void MapServices(RouteGroupBuilder api)
    {
        // GET returns the stored values of one service; the handler parses them so clients receive
        // a JSON object.
        api.MapGet("/services/{id}",
                (Func<string, ISender, CancellationToken, Task<IResult>>)GetService)
            .WithName("GetService")
            .WithTags("Services")
            .WithSummary("Get a single service instance")
            .WithDescription(
                "Returns the bare JSON config values stored for the service " +
                "identified by its svc_ id.")
              .WithResponseDescription(StatusCodes.Status200OK,
                "Service config values (pure POCO state)")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No service with that id")
              .Produces<JsonObject>(StatusCodes.Status200OK)
              .Produces<Error>(StatusCodes.Status404NotFound);

        // PUT binds the envelope from the body and sends it whole with the id; deciding between a
        // values update and a rename is done by the command handler.
        api.MapPut("/services/{id}",
                (Func<string, ServiceRequestEnvelope, ISender, CancellationToken, Task<IResult>>)
                    SaveService)
            .WithName("SaveService")
            .WithTags("Services")
            .WithSummary("Update or rename a service instance")
            .WithDescription(
                "Body is an envelope { rename?: string, values: object } " +
                "addressing the service by its svc_ id. When 'rename' is " +
                "present and differs from the current name, the display name " +
                "is updated alongside the values. Omit 'rename' to update " +
                "values without renaming.")
              .WithResponseDescription(StatusCodes.Status200OK, "Service updated")
              .WithResponseDescription(StatusCodes.Status400BadRequest,
                "Body is invalid (missing values, validation failed)")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No service with that id")
              .WithResponseDescription(StatusCodes.Status409Conflict,
                "Rename target collides with a sibling instance")
              .Accepts<ServiceRequestEnvelope>(contentType: "application/json")
              .Produces(StatusCodes.Status200OK)
              .Produces<Error>(StatusCodes.Status400BadRequest)
              .Produces<Error>(StatusCodes.Status404NotFound)
              .Produces<Error>(StatusCodes.Status409Conflict);

        // AddService also takes HttpContext because it writes the Location header itself instead
        // of building it into the result.
        api.MapPost("/stacks/{stackId}/services/{type}",
                (Func<string, string, ServiceRequestEnvelope, ISender, HttpContext, CancellationToken, Task<IResult>>)
                    AddService)
            .WithName("AddService")
            .WithTags("Services")
            .WithSummary("Create a new service instance under a stack")
            .WithDescription(
                "Creates a service of the assembly-qualified {type} " +
                "(e.g. Selravo.Historian) under the stack {stackId}. Body is an " +
                "envelope { rename: string, values?: object }; 'rename' is the " +
                "new instance name (required). Returns 201 with a Location header " +
                "pointing at the new svc_ id.")
              .WithResponseDescription(StatusCodes.Status201Created, "Service created")
              .WithResponseDescription(StatusCodes.Status400BadRequest,
                "Body is invalid (missing rename, validation failed)")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "Unknown type or stack")
              .WithResponseDescription(StatusCodes.Status409Conflict,
                "Service with that name already exists")
              .Accepts<ServiceRequestEnvelope>(contentType: "application/json")
              .Produces(StatusCodes.Status201Created)
              .Produces<Error>(StatusCodes.Status400BadRequest)
              .Produces<Error>(StatusCodes.Status404NotFound)
              .Produces<Error>(StatusCodes.Status409Conflict);

        // DELETE takes only the route id and returns 204 on success.
        api.MapDelete("/services/{id}",
                (Func<string, ISender, CancellationToken, Task<IResult>>)DeleteService)
            .WithName("DeleteService")
            .WithTags("Services")
            .WithSummary("Delete a service instance")
            .WithDescription(
                "Removes the service identified by its svc_ id from " +
                "services.config. The reconciler stops the running child " +
                "process automatically on the next config-change tick.")
              .WithResponseDescription(StatusCodes.Status204NoContent, "Deleted")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No service with that id")
              .Produces(StatusCodes.Status204NoContent)
              .Produces<Error>(StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Fetches the service values as JSON text and hands them back as a parsed document.
    /// </summary>
    private static async Task<IResult> GetService(string id, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetServiceQuery(id), ct);
        // JsonNode.Parse turns the text into a node so the response body is the JSON object
        // itself; passing the raw string would serialize it as one quoted JSON string.
        return result.IsSuccess
            ? Results.Ok(System.Text.Json.Nodes.JsonNode.Parse(result.Value))
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> SaveService(
        string id,
        [FromBody] ServiceRequestEnvelope envelope,
        ISender sender,
        CancellationToken ct)
    {
        // The envelope is passed unchanged, so optional fields such as rename reach the handler
        // exactly as the client sent them.
        var result = await sender.Send(new SaveServiceCommand(id, envelope), ct);
        // Results.StatusCode(200) sends a 200 with an empty body, so callers learn the outcome
        // only from the status code.
        return result.IsSuccess
            ? Results.StatusCode(StatusCodes.Status200OK)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// The route values stackId and type and the body envelope all go into a single
    /// AddServiceCommand.
    /// </summary>
    private static async Task<IResult> AddService(
        string stackId,
        string type,
        [FromBody] ServiceRequestEnvelope envelope,
        ISender sender,
        HttpContext ctx,
        CancellationToken ct)
    {
        var result = await sender.Send(
            new AddServiceCommand(stackId, type, envelope), ct);

        // On failure it returns immediately, before any header is touched, so error responses
        // never carry a Location header.
        if (!result.IsSuccess) return result.Error.ToHttpResult();

        // result.Value is the new service id; if it were svc_42 the header becomes
        // /app/services/svc_42, the path served by GET, PUT and DELETE. The /app prefix is written
        // out here, so it must change together with the group name in Map.
        ctx.Response.Headers.Location = $"/app/services/{result.Value}";
        // The Location header was set directly on the response, so this plain 201 result carries
        // it without a body.
        return Results.StatusCode(StatusCodes.Status201Created);
    }

    /// <summary>
    /// Sends the delete command for the route id; success maps to 204.
    /// </summary>
    private static async Task<IResult> DeleteService(string id, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new DeleteServiceCommand(id), ct);
        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Registers stack create, update, delete and the full tree read; stacks are addressed by the
    /// {stackId} segment.
    /// </summary>
    private static void MapStacks(RouteGroupBuilder api)
    {
        // POST takes only a name in its body; the id is not supplied by the client.
        api.MapPost("/stacks",
                (Func<CreateStackRequest, ISender, CancellationToken, Task<IResult>>)CreateStack)
            .WithName("CreateStack")
            .WithTags("Stacks")
            .WithSummary("Create an empty stack")
            .WithDescription(
                "Mints a stk_ id and registers a stack with the given display " +
                "name so it appears in the UI before any service is added. " +
                "Name is trimmed and must be non-empty and unique (case-insensitive).")
              .WithResponseDescription(StatusCodes.Status201Created, "Stack created")
              .WithResponseDescription(StatusCodes.Status400BadRequest,
                "Invalid stack name")
              .WithResponseDescription(StatusCodes.Status409Conflict,
                "Stack already exists")
              .Accepts<CreateStackRequest>(contentType: "application/json")
              .Produces(StatusCodes.Status201Created)
              .Produces<Error>(StatusCodes.Status400BadRequest)
              .Produces<Error>(StatusCodes.Status409Conflict);

        // PATCH binds a body with Name and pairs it with the route stackId.
        api.MapPatch("/stacks/{stackId}",
                (Func<string, UpdateStackRequest, ISender, CancellationToken, Task<IResult>>)
                    UpdateStack)
            .WithName("UpdateStack")
            .WithTags("Stacks")
            .WithSummary("Update a stack")
            .WithDescription(
                "Updates properties of the stack identified by its stk_ id. " +
                "Currently supports renaming: supply 'name' to rename. The new " +
                "name is trimmed; must be non-empty and must not collide with an " +
                "existing stack (case-insensitive). No service is rewritten (they " +
                "reference the stack id).")
              .WithResponseDescription(StatusCodes.Status204NoContent, "Stack updated")
              .WithResponseDescription(StatusCodes.Status400BadRequest,
                "Invalid new stack name")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No stack with that id")
              .WithResponseDescription(StatusCodes.Status409Conflict,
                "A stack with the new name already exists")
              .Accepts<UpdateStackRequest>(contentType: "application/json")
              .Produces(StatusCodes.Status204NoContent)
              .Produces<Error>(StatusCodes.Status400BadRequest)
              .Produces<Error>(StatusCodes.Status404NotFound)
              .Produces<Error>(StatusCodes.Status409Conflict);

        // DELETE takes only the route stackId; any refusal for a stack that still has services
        // arrives as an error result mapped by ToHttpResult.
        api.MapDelete("/stacks/{stackId}",
                (Func<string, ISender, CancellationToken, Task<IResult>>)DeleteStack)
            .WithName("DeleteStack")
            .WithTags("Stacks")
            .WithSummary("Delete an empty stack")
            .WithDescription(
                "Removes the stack identified by its stk_ id. Returns 409 if " +
                "any service still references it — remove services first.")
              .WithResponseDescription(StatusCodes.Status204NoContent, "Stack deleted")
              .WithResponseDescription(StatusCodes.Status404NotFound,
                "No stack with that id")
              .WithResponseDescription(StatusCodes.Status409Conflict,
                "Stack still has services")
              .Produces(StatusCodes.Status204NoContent)
              .Produces<Error>(StatusCodes.Status404NotFound)
              .Produces<Error>(StatusCodes.Status409Conflict);

        // The route name GetStacks differs from the handler name GetStackTree; the route name is
        // what appears in OpenAPI metadata and link generation.
        api.MapGet("/stacks", (Func<ISender, CancellationToken, Task<IResult>>)GetStackTree)
            .WithName("GetStacks")
            .WithTags("Stacks")
            .WithSummary("Get the full stack tree")
            .WithDescription(
                "Returns every stack present in services.config (including " +
                "empty ones), with all their services nested. This is the " +
                "canonical snapshot endpoint — same shape as the SignalR " +
                "UiReceiveStackSnapshot push.")
            .WithResponseDescription(StatusCodes.Status200OK, "Stack tree")
            .Produces<List<StackNode>>(StatusCodes.Status200OK);
    }

    /// <summary>
    /// Success yields a 201 with no Location header and no body, unlike AddService, so clients find
    /// the new stack through GET /stacks.
    /// </summary>
    private static async Task<IResult> CreateStack(
        [FromBody] CreateStackRequest request,
        ISender sender,
        CancellationToken ct)
    {
        var result = await sender.Send(new CreateStackCommand(request.Name), ct);
        return result.IsSuccess ? Results.StatusCode(StatusCodes.Status201Created) : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Combines the route stackId with the body's Name into one UpdateStackCommand; success returns
    /// 204.
    /// </summary>
    private static async Task<IResult> UpdateStack(
        string stackId,
        [FromBody] UpdateStackRequest request,
        ISender sender,
        CancellationToken ct)
    {
        var result = await sender.Send(new UpdateStackCommand(stackId, request.Name), ct);
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Sends only the stack id; the handler decides whether deletion is allowed.
    /// </summary>
    private static async Task<IResult> DeleteStack(string stackId, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new DeleteStackCommand(stackId), ct);
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Returns the stack tree value directly through Results.Ok, which serializes it to JSON.
    /// </summary>
    private static async Task<IResult> GetStackTree(ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetStackTreeQuery(), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Registers type metadata routes that need no existing instance; {type} is passed as the raw
    /// route string.
    /// </summary>
    private static void MapTypes(RouteGroupBuilder api)
    {
        api.MapGet("/types", (Func<ISender, CancellationToken, Task<IResult>>)GetTypes)
            .WithName("GetTypes")
            .WithTags("Types")
            .WithSummary("List supported service types with UI metadata")
            .WithDescription(
                "Returns the registered service types (Historian, Collector, Explorer, " +
                "Pulse) with their UI icon name and a one-line description. The icon " +
                "name maps to the React app's curated glyph allow-list.")
            .WithResponseDescription(StatusCodes.Status200OK, "List of service-type metadata")
            .Produces<List<TypeInfo>>(StatusCodes.Status200OK);

        // The type name comes from the route segment as text and is resolved by the query handler;
        // an unknown name comes back as an error result.
        api.MapGet("/types/{type}/schema", (Func<string, ISender, CancellationToken, Task<IResult>>)GetTypeSchema)
            .WithName("GetTypeSchema")
            .WithTags("Types")
            .WithSummary("Get the property-editor schema for a service type")
            .WithDescription(
                "Returns the reflection-generated schema (groups, fields, validators) " +
                "for the given type (assembly-qualified, e.g. 'Selravo.Historian'). " +
                "Independent of any instance — usable when adding a new service before " +
                "any instance exists.")
              .WithResponseDescription(StatusCodes.Status200OK, "JSON schema document")
              .WithResponseDescription(StatusCodes.Status404NotFound, "Unknown type")
              .Produces<JsonObject>(StatusCodes.Status200OK)
              .Produces<Error>(StatusCodes.Status404NotFound);

        // Shares the {type} route parameter with the schema route, so both resolve the type name
        // the same way downstream.
        api.MapGet("/types/{type}/defaults", (Func<string, ISender, CancellationToken, Task<IResult>>)GetTypeDefaults)
            .WithName("GetTypeDefaults")
            .WithTags("Types")
            .WithSummary("Get POCO defaults for a service type")
            .WithDescription(
                "Returns the JSON values a newly-created instance of this type " +
                "(assembly-qualified, e.g. 'Selravo.Historian') would be seeded with. " +
                "Identical shape to GET /app/services/{id} for an existing instance, but " +
                "produced from the POCO's C# initializer defaults — independent of any " +
                "instance. Used by the UI to preview defaults in the create-mode property " +
                "editor before any POST.")
            .WithResponseDescription(StatusCodes.Status200OK, "JSON defaults document")
            .WithResponseDescription(StatusCodes.Status404NotFound, "Unknown type")
            .Produces<JsonObject>(StatusCodes.Status200OK)
            .Produces<Error>(StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Returns the type list value unchanged through Results.Ok.
    /// </summary>
    private static async Task<IResult> GetTypes(ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetTypesQuery(), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Like GetService, the schema arrives as JSON text and is parsed so the response is a JSON
    /// object rather than a quoted string.
    /// </summary>
    private static async Task<IResult> GetTypeSchema(string type, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetTypeSchemaQuery(type), ct);
        return result.IsSuccess
            ? Results.Ok(System.Text.Json.Nodes.JsonNode.Parse(result.Value))
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Parses the defaults text the same way, so its response body has the same JSON shape as GET
    /// /app/services/{id}.
    /// </summary>
    private static async Task<IResult> GetTypeDefaults(string type, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetTypeDefaultsQuery(type), ct);
        return result.IsSuccess
            ? Results.Ok(System.Text.Json.Nodes.JsonNode.Parse(result.Value))
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Maps all starter endpoints and returns the same builder for
    /// fluent chaining.
    /// </summary>
    /// <param name="builder">The endpoint route builder to map group and sub-routes on.</param>
    /// <param name="configuration">
    /// Host configuration, passed on to MapHostSettingsEndpoints.
    /// </param>
    public static IEndpointRouteBuilder Map(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration)
    {
        // Every starter endpoint is mounted under the /app group.
        var api = builder.MapGroup("/app");

        // Registration order here does not decide which route wins; endpoint routing matches by
        // template and HTTP method, so the helpers can be called in any order.
        MapStacks(api);
        MapServices(api);
        MapProcesses(api);
        MapTypes(api);
        MapConfig(api);

        // Settings endpoints are mapped inside this same /app group.
        api.MapHostSettingsEndpoints(configuration);

        // Returns the outer builder rather than the /app group, so further chained mappings land
        // at the root, not under /app.
        return builder;
    }
}
