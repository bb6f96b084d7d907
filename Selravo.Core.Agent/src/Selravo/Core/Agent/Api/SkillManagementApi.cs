/*
 * Registers the HTTP endpoints under "/api" that list, read, create, edit and delete skills and
 * their asset files, along with the request and response records they bind. Reads go to
 * ISkillRegistry, while writes and file operations go to SkillManagementService; both are resolved
 * from dependency injection on each request. Mutating handlers turn the service result's Success
 * flag into 200 or 201 on success and 400 on failure, and turn thrown exceptions into 400 with the
 * exception message. File listing and download turn InvalidOperationException into 404. The
 * extension method is called once on the app's route builder at startup.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Agent.Skills;
using Selravo.Core.Agent.Application.Skills;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Skill management API endpoints — CRUD, diagnostics, and export.
/// </summary>
public static class SkillManagementApi
{
    /// <summary>
    /// ASP.NET Core binds each handler parameter by kind: route values such as {id}, a JSON body
    /// for the request records, services from dependency injection, and the request's
    /// CancellationToken.
    /// </summary>
    public static IEndpointRouteBuilder MapSkillManagementEndpoints(this IEndpointRouteBuilder builder)
    {
        // Every route below is relative to "/api", and OpenAPI lists them all under the
        // SkillManagement tag.
        var group = builder.MapGroup("/api").WithTags("SkillManagement");

        // ─── Catalog ───────────────────────────────

        group.MapGet("/skills", async (
            ISkillRegistry registry,
            CancellationToken ct) =>
        {
            // Refresh from YAML files for on-demand reload
            await registry.RefreshAsync(ct);
            // Because the refresh runs first on every call, the listing reflects whatever that
            // refresh loaded, at the cost of a reload per request.
            var skills = await registry.ListSkillsAsync(ct);
            // IsUserDefined needs a registered provider with Id "user-defined" that is a
            // UserDefinedSkillProvider. The lookup and cast run once per skill inside the Select.
            return Results.Ok(skills.Select(s => new SkillSummaryResponse(
                Id: s.Id,
                Name: s.Name,
                Description: s.Description,
                UserInvocable: s.UserInvocable,
                ModelInvocable: s.ModelInvocable,
                ForkContext: s.ForkContext,
                SourcePath: s.SourcePath,
                ReferenceFileCount: s.ReferenceFileCount,
                IsUserDefined: ((UserDefinedSkillProvider)registry.Providers.FirstOrDefault(p => p.Id == "user-defined")!).IsUserDefined(s.Id)
            )).ToList());
        })
        .WithName("ListSkills")
        .WithSummary("List all registered skills");

        // Unlike the listing, this endpoint does not refresh the registry, so it reads whatever
        // was last loaded.
        group.MapGet("/skills/{id}", async (
            string id,
            ISkillRegistry registry,
            CancellationToken ct) =>
        {
            var skill = await registry.GetSkillAsync(id, ct);
            // A null skill yields 404 with a JSON error body naming the requested id.
            if (skill is null)
                return Results.NotFound(new { error = $"Skill '{id}' not found." });

            // This needs the same "user-defined" provider as the listing, but looks it up only
            // once here.
            var userDefinedProvider = (UserDefinedSkillProvider)registry.Providers.FirstOrDefault(p => p.Id == "user-defined")!;
            var isUserDefined = userDefinedProvider.IsUserDefined(id);

            // Named arguments let IsUserDefined come before ReferenceFileCount, which is the
            // reverse of the record's declared order. A null ReferenceFiles list is reported as 0.
            return Results.Ok(new SkillDetailResponse(
                Id: skill.Id,
                Name: skill.Name,
                Description: skill.Description,
                UserInvocable: skill.UserInvocable,
                ModelInvocable: skill.ModelInvocable,
                ForkContext: skill.ForkContext,
                Instructions: skill.Instructions,
                RawText: skill.RawText,
                AllowedTools: skill.AllowedTools,
                ReferenceFileCount: skill.ReferenceFiles?.Count ?? 0,
                IsUserDefined: isUserDefined
            ));
        })
        .WithName("GetSkill")
        .WithSummary("Get full details for a specific skill");

        // ─── Instruction Editing ───────────────────

        group.MapPut("/skills/{id}", async (
            string id,
            UpdateSkillRequest request,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            // Every request field is passed through as received, including nulls. How an omitted
            // field is treated is decided by UpdateSkillAsync, not here.
            try
            {
                var result = await skillService.UpdateSkillAsync(
                    id,
                    request.Description,
                    request.Instructions,
                    request.UserInvocable,
                    request.ModelInvocable,
                    request.ForkContext,
                    request.AllowedTools,
                    request.RawText,
                    ct
                );

                // On failure the result object itself is the 400 body, so the client receives
                // whatever failure details the service put in it.
                return result.Success
                    ? Results.Ok(result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, becomes a 400 carrying only the exception
                // message.
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("UpdateSkill")
        .WithSummary("Update skill instructions (allowed for user and constitution tiers)");

        // ─── User-Defined Skills ────────────────────

        group.MapPost("/skills", async (
            CreateSkillRequest request,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                // Creation passes neither AllowedTools nor RawText, so those can only be set
                // through a later PUT or PATCH.
                var result = await skillService.CreateSkillAsync(
                    request.Name,
                    request.Description,
                    request.Instructions,
                    request.UserInvocable,
                    request.ModelInvocable,
                    request.ForkContext,
                    ct
                );

                // The Location header is built from request.Name, not from an id returned by the
                // service.
                return result.Success
                    ? Results.Created($"/api/skills/{request.Name}", result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("CreateSkill")
        .WithSummary("Create a new user-defined skill");

        // This PATCH handler calls UpdateSkillAsync with exactly the same arguments as the PUT
        // handler, so the two differ only in HTTP verb and endpoint name.
        group.MapPatch("/skills/{id}", async (
            string id,
            UpdateSkillRequest request,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                var result = await skillService.UpdateSkillAsync(
                    id,
                    request.Description,
                    request.Instructions,
                    request.UserInvocable,
                    request.ModelInvocable,
                    request.ForkContext,
                    request.AllowedTools,
                    request.RawText,
                    ct
                );

                return result.Success
                    ? Results.Ok(result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("UpdateSkillMetadata")
        .WithSummary("Update skill metadata, instructions, or raw text (allowed)");

        group.MapDelete("/skills/{id}", async (
            string id,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            // A failure reported through result.Success and a thrown exception both end as 400.
            // Only their body shapes differ.
            try
            {
                var result = await skillService.DeleteSkillAsync(id, ct);

                return result.Success
                    ? Results.Ok(result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("DeleteSkill")
        .WithSummary("Delete a skill (allowed for user and constitution tiers; constitutional skills are critical and self-healing)");

        // ─── Asset Management ──────────────────────

        group.MapGet("/skills/{id}/files", async (
            string id,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                // Only InvalidOperationException is mapped to 404 here. Any other exception is
                // left to the rest of the request pipeline.
                var files = await skillService.ListSkillFilesAsync(id, ct);
                return Results.Ok(files);
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
        })
        .WithName("ListSkillFiles")
        .WithSummary("List all files (assets and references) for a skill");

        // fileName does not appear in the route template, so it is bound from the query string.
        // The file content is the raw request body.
        group.MapPost("/skills/{id}/assets", async (
            string id,
            string fileName,
            HttpContext context,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                using var stream = new MemoryStream();
                // The whole body is buffered in memory before the service is called, so upload
                // size is bounded only by the server's request limits.
                await context.Request.Body.CopyToAsync(stream, ct);

                // ToArray copies the buffered bytes into a new array of exactly the written
                // length.
                var result = await skillService.UploadAssetAsync(id, fileName, stream.ToArray(), ct);

                return result.Success
                    ? Results.Created($"/api/skills/{id}/assets/{fileName}", result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .Accepts<IFormFile>("*/*")
        .WithName("UploadSkillAsset")
        .WithSummary("Upload an executable asset file (script, binary) to a skill (user and constitution tiers)");

        group.MapGet("/skills/{id}/assets/{fileName}", async (
            string id,
            string fileName,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                // The service's stream is handed straight to the response and sent as
                // application/octet-stream, whatever the file type.
                var stream = await skillService.DownloadAssetAsync(id, fileName, ct);
                return Results.Stream(stream, contentType: "application/octet-stream");
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is treated as a missing skill or file and answered
                // with 404. Every other exception falls to the 400 branch below.
                return Results.NotFound(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .Produces<object>()
        .WithName("DownloadSkillAsset")
        .WithSummary("Download a skill asset file");

        // As with upload, fileName here comes from the route, so a name containing "/" will not
        // match this template.
        group.MapDelete("/skills/{id}/assets/{fileName}", async (
            string id,
            string fileName,
            SkillManagementService skillService,
            CancellationToken ct) =>
        {
            try
            {
                var result = await skillService.DeleteAssetAsync(id, fileName, ct);

                return result.Success
                    ? Results.Ok(result)
                    : Results.BadRequest(result);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("DeleteSkillAsset")
        .WithSummary("Delete a skill asset (allowed for user and constitution tiers)");

        // This returns the original builder, not the "/api" group, so further mappings chained on
        // it are not prefixed.
        return builder;
    }
}

// ─── Response Records ──────────────────────────────────────────────────────

public record SkillSummaryResponse(
    string Id,
    string Name,
    string Description,
    bool UserInvocable,
    bool ModelInvocable,
    bool ForkContext,
    string? SourcePath,
    int ReferenceFileCount,
    bool IsUserDefined
);

/// <summary>
/// ReferenceFileCount has a default of 0 and sits last, so a positional construction may leave it
/// out.
/// </summary>
public record SkillDetailResponse(
    string Id,
    string Name,
    string Description,
    bool UserInvocable,
    bool ModelInvocable,
    bool ForkContext,
    string? Instructions,
    string RawText,
    List<string>? AllowedTools,
    bool IsUserDefined,
    int ReferenceFileCount = 0
);

/// <summary>
/// Every field is optional, and a null Description, Instructions, RawText or flag passes through to
/// the service unchanged. When this record is serialized, AllowedTools is omitted if it equals its
/// default value.
/// </summary>
public record UpdateSkillRequest(
    string? Description = null,
    string? Instructions = null,
    bool? UserInvocable = null,
    bool? ModelInvocable = null,
    bool? ForkContext = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    Optional<List<string>> AllowedTools = default,
    string? RawText = null
);

/// <summary>
/// Name, Description and Instructions are required constructor values. If the JSON omits them,
/// UserInvocable and ModelInvocable default to true and ForkContext defaults to false.
/// </summary>
public record CreateSkillRequest(
    string Name,
    string Description,
    string Instructions,
    bool UserInvocable = true,
    bool ModelInvocable = true,
    bool ForkContext = false
);

/// <summary>
/// Describes one skill file: its MIME type, its size in bytes, when it was uploaded and whether it
/// is flagged executable.
/// </summary>
public record SkillFileResponse(
    string Name,
    string MimeType,
    long SizeBytes,
    DateTime UploadedAt,
    bool IsExecutable
);
