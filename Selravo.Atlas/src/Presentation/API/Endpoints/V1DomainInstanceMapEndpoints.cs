/*
 * Registers the v1 routes for instance map files and their definitions under a branch and domain,
 * and turns each request into a MediatR query or command. Every handler first replaces the bound
 * branch with the value RouteSegmentDecoder reads from the request, then sends the message and
 * maps a failed result through ToHttpResult. Write routes also pass an author taken from the
 * HttpContext. The batch commands get a one-element array, so a successful result is read at index
 * 0.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.InstanceMaps;
using Selravo.Atlas.Application.V2.Domains.Instances;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;

namespace Selravo.Atlas.Presentation.API.Endpoints
{
    /// <summary>
    /// Body for creating a file. Only Name is read, and it becomes the single entry of the create
    /// command's name array.
    /// </summary>
    public record CreateInstanceMapFileRequest(string Name);

    public static class V1DomainInstanceMapEndpoints
    {
        /// <summary>
        /// Builds one route group so the path prefix, the v1 group name, the tag and
        /// RequireAtlasApiAuth apply to every route below. The configuration is passed only to that
        /// auth call.
        /// </summary>
        public static void MapV1DomainInstanceMapEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
        {
            var map = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/instance-maps")
                .WithGroupName("v1")
                .WithTags("Domain / Instance Maps")
                .RequireAtlasApiAuth(configuration);

            // File-level routes use the file name as the first segment after the group prefix.
            // Definition routes instead start with the literal instances segment and address a
            // definition by id alone, without its file.
            map.MapGet("/", GetFiles)
                .WithName("V1GetInstanceMapFiles")
                .Produces<IEnumerable<string>>()
                .ProducesProblem(404)
                .WithSummary("List all instance map files for a domain");

            map.MapPost("/", CreateFile)
                .WithName("V1CreateInstanceMapFile")
                .Produces<V1NameResponse>(201)
                .ProducesProblem(400)
                .ProducesProblem(404)
                .ProducesProblem(409)
                .WithSummary("Create a new instance map file");

            map.MapDelete("/{fileName}", DeleteFile)
                .WithName("V1DeleteInstanceMapFile")
                .Produces(204)
                .ProducesProblem(404)
                .WithSummary("Delete an instance map file and all its definitions");

            // Both this route and the by-id routes have two segments. For a request like
            // /instances/instances, ASP.NET Core routing prefers the template whose first segment
            // is a literal, so it reaches the by-id handlers, not this one.
            map.MapGet("/{fileName}/instances", GetFileInstances)
                .WithName("V1GetFileInstanceMaps")
                .Produces<IEnumerable<InstanceMapDefinition>>()
                .ProducesProblem(404)
                .WithSummary("Get all instance map definitions in a file (relationships carry edgeId)");

            map.MapPost("/{fileName}/instances", AddFileInstance)
                .WithName("V1AddFileInstanceMap")
                .Produces<InstanceMapDefinition>(201)
                .ProducesProblem(400)
                .ProducesProblem(404)
                .ProducesProblem(409)
                .WithSummary("Add a new instance map definition to a file");

            map.MapGet("/instances/{id}", GetById)
                .WithName("V1GetInstanceMapById")
                .Produces<InstanceMapDefinition>()
                .ProducesProblem(404)
                .WithSummary("Get an instance map definition by id");

            map.MapPatch("/instances/{id}", UpdateById)
                .WithName("V1UpdateInstanceMapById")
                .Produces<InstanceMapDefinition>()
                .ProducesProblem(400)
                .ProducesProblem(404)
                .WithSummary("Partially update a definition; M4 typed clear via { clear: [...] }");

            map.MapDelete("/instances/{id}", RemoveById)
                .WithName("V1RemoveInstanceMapById")
                .Produces(204)
                .ProducesProblem(404)
                .WithSummary("Delete an instance map definition by id");
        }

        static async Task<IResult> GetFiles(
            string domain,
            string branch,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            // Every handler does this before building its message, so the query sees the branch as
            // RouteSegmentDecoder gives it, not as bound. Domain and fileName are passed as bound,
            // without this step.
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // The result carries either the file list, returned as 200, or an error that
            // ToHttpResult turns into the HTTP response.
            var result = await sender.Send(new GetInstanceMapFilesQuery(domain, branch), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }

        static async Task<IResult> CreateFile(
            string domain,
            string branch,
            [FromBody] CreateInstanceMapFileRequest request,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(
                new CreateInstanceMapFilesCommand(
                    domain, branch, WriteAuthorResolver.ResolveWriteAuthor(context),
                    new[] { request.Name }
                ),
                ct
            );
            // Only one name was sent, so the first entry of the result is the created file.
            // Results.Json with status 201 sets no Location header.
            return result.IsSuccess
                ? Results.Json(new V1NameResponse(result.Value[0]), statusCode: StatusCodes.Status201Created)
                : result.Error.ToHttpResult();
        }

        static async Task<IResult> DeleteFile(
            string domain,
            string branch,
            string fileName,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(
                new DeleteInstanceMapFileCommand(domain, branch, WriteAuthorResolver.ResolveWriteAuthor(context), fileName),
                ct
            );
            // 204 with no body on success. A missing file comes back through ToHttpResult.
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        }

        static async Task<IResult> GetFileInstances(
            string domain,
            string branch,
            string fileName,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // The file name picks which file's definitions the query returns.
            var result = await sender.Send(new GetDomainInstanceMapsQuery(domain, branch, fileName), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }

        static async Task<IResult> AddFileInstance(
            string domain,
            string branch,
            string fileName,
            [FromBody] AddInstanceMapRequest instanceMap,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            // The branch is decoded here too, because the file name alone does not identify the
            // file.
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(
                new AddInstanceMapDefinitionsCommand(
                    domain,
                    branch,
                    WriteAuthorResolver.ResolveWriteAuthor(context),
                    new[] { new AddInstanceMapItem(fileName, instanceMap) }
                ),
                ct
            );
            // Only the first definition of the batch result is returned, with status 201.
            return result.IsSuccess
                ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
                : result.Error.ToHttpResult();
        }

        static async Task<IResult> GetById(
            string domain,
            string branch,
            string id,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // Lookup by id within the branch and domain. The file is not part of the route.
            var result = await sender.Send(new GetInstanceMapByIdQuery(domain, branch, id), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }

        static async Task<IResult> UpdateById(
            string domain,
            string branch,
            string id,
            [FromBody] UpdateInstanceMapApiRequest update,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // The body goes into the command unchanged. The handler works out which fields to
            // patch or clear.
            var result = await sender.Send(
                new UpdateInstanceMapDefinitionsCommand(
                    domain,
                    branch,
                    WriteAuthorResolver.ResolveWriteAuthor(context),
                    new[] { new InstanceMapUpdateItem(id, update) }
                ),
                ct
            );
            // 200 with the updated definition as the command returned it. The body is not echoed
            // back.
            return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
        }

        static async Task<IResult> RemoveById(
            string domain,
            string branch,
            string id,
            HttpContext context,
            ISender sender,
            CancellationToken ct
        )
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // Removal takes a list of ids. This route sends a single id.
            var result = await sender.Send(
                new RemoveInstanceMapDefinitionsCommand(
                    domain,
                    branch,
                    WriteAuthorResolver.ResolveWriteAuthor(context),
                    new[] { id }
                ),
                ct
            );
            // 204 with no body when the removal succeeds.
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        }
    }
}
