/*
 * Exposes HTTP endpoints to list, create, read, update and delete agent skills and their uploaded
 * reference files, using the same handlers under a current and a legacy prefix. Create and update
 * hand off to SkillAuthoringService, whose result carries either an error or the written manifest
 * with its file text. The other per-skill handlers look the name up in ISkillRegistry, answer 404
 * for an unknown skill and 403 for a built-in one, and then work on the manifest's directory
 * directly or through ISkillFileStore. Failures become problem responses through
 * AgentProblemResults, and success bodies are built by the mapping helpers at the end.
 */
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Authoring;
using Selravo.Core.Agent.Models;
using Selravo.Core.Agent.Skills;
using Microsoft.AspNetCore.Mvc;

namespace Selravo.Core.Agent.Api;

internal static class SkillEndpoints
{
    public static void MapSkillAuthoringEndpoints(this IEndpointRouteBuilder app)
    {
        // The same handlers are mapped under two prefixes; the legacy set gets a "Legacy" suffix
        // on every endpoint name because route names must be unique across the app.
        MapSkillAuthoringEndpoints(app, "/app/v1/agent", legacy: false);
        MapSkillAuthoringEndpoints(app, "/api/agent", legacy: true);
    }

    private static void MapSkillAuthoringEndpoints(IEndpointRouteBuilder app, string prefix, bool legacy)
    {
        // Only the legacy set is renamed, so "AgentGetSkills" becomes "AgentGetSkillsLegacy" there
        // and stays unchanged under the current prefix.
        string N(string name) => legacy ? name + "Legacy" : name;

        // Group settings apply to every route mapped below, so each request passes the acting-user
        // filter first, and ExcludeFromDescription keeps these routes out of generated API
        // descriptions even though they carry a group name and tags.
        var group = app.MapGroup(prefix)
            .WithGroupName("agent")
            .WithTags("Skill")
            .ExcludeFromDescription()
            .AddEndpointFilter<AgentActingUserFilter>();

        group.MapGet("/skills", GetSkills)
            .WithName(N("AgentGetSkills"))
            .WithSummary("List skills from the registry");

        group.MapPost("/skills", CreateSkill)
            .WithName(N("AgentCreateSkill"))
            .WithSummary("Create a new skill directory and its SKILL.md file");

        group.MapGet("/skills/{name}", GetSkillDetail)
            .WithName(N("AgentGetSkillDetail"))
            .WithSummary("Read a single user-defined skill's full definition, including its raw file text");

        group.MapPatch("/skills/{name}", UpdateSkill)
            .WithName(N("AgentUpdateSkill"))
            .WithSummary("Update a user-defined skill's definition file");

        group.MapDelete("/skills/{name}", DeleteSkill)
            .WithName(N("AgentDeleteSkill"))
            .WithSummary("Delete a user-defined skill's directory and everything inside it");

        // Binding an IFormFileCollection turns on antiforgery validation for minimal APIs by
        // default, so it is disabled here to let multipart uploads through without a token.
        group.MapPost("/skills/{name}/files", UploadSkillFiles)
            .WithName(N("AgentUploadSkillFiles"))
            .WithSummary("Upload one or more reference files into a user-defined skill's directory")
            .DisableAntiforgery();

        group.MapGet("/skills/{name}/files", ListSkillFiles)
            .WithName(N("AgentListSkillFiles"))
            .WithSummary("List a user-defined skill's uploaded reference files");

        group.MapDelete("/skills/{name}/files/{fileName}", DeleteSkillFile)
            .WithName(N("AgentDeleteSkillFile"))
            .WithSummary("Delete a single uploaded reference file from a user-defined skill");
    }

    /// <summary>
    /// Validation and writing SKILL.md happen inside the service, and this handler only maps the
    /// result: any error goes through AgentProblemResults.From, and success gives 201 with the full
    /// detail body.
    /// </summary>
    private static async Task<IResult> CreateSkill(
        CreateSkillRequest request,
        [FromServices] SkillAuthoringService authoring)
    {
        var result = await authoring.CreateAsync(request);
        if (!result.IsSuccess)
            return AgentProblemResults.From(result.Error!);

        var write = result.Value!;
        // The Location header always uses the current prefix, even when the skill was created
        // through the legacy route.
        return Results.Created(
            $"/app/v1/agent/skills/{write.Manifest.Name}",
            ToDetailResponse(write.Manifest, write.RawText));
    }

    /// <summary>
    /// Removing the directory recursively also removes every uploaded reference file in it, so no
    /// separate file-store call is needed.
    /// </summary>
    private static IResult DeleteSkill(
        string name,
        [FromServices] ISkillRegistry registry)
    {
        var manifest = registry.LoadSkill(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Skill '{name}' not found.");

        // Built-in skills can be listed but not deleted, read in full, updated here, or have files
        // changed; each such handler checks IsUserDefined after the existence check, so an unknown
        // name gives 404 before 403.
        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in skill and cannot be deleted through this endpoint.");

        // The directory may already be gone; deletion is skipped then, and the registry is still
        // reloaded so a stale entry disappears and 204 is returned.
        if (Directory.Exists(manifest.DirectoryPath))
            Directory.Delete(manifest.DirectoryPath, recursive: true);

        // Reload after deleting so later lookups by this name return 404 instead of the cached
        // manifest.
        registry.Reload();
        return Results.NoContent();
    }

    /// <summary>
    /// Unlike the per-skill handlers, the list is not filtered by IsUserDefined, so built-in skills
    /// appear here too.
    /// </summary>
    private static IResult GetSkills([FromServices] ISkillRegistry registry)
    {
        var skills = registry.GetAvailableSkills()
            .Select(ToInfoResponse)
            .ToList();
        return Results.Ok(skills);
    }

    /// <summary>
    /// The raw text is read from disk on each request, so it reflects the file as it is now rather
    /// than the registry's cached manifest.
    /// </summary>
    private static IResult GetSkillDetail(string name, [FromServices] ISkillRegistry registry)
    {
        var manifest = registry.LoadSkill(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Skill '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in skill and cannot be read through this endpoint.");

        return Results.Ok(ToDetailResponse(manifest, ReadRawText(manifest)));
    }

    /// <summary>
    /// This handler loads no manifest itself, so any 404 or 403 for this route can only come from
    /// the error the service returns.
    /// </summary>
    private static async Task<IResult> UpdateSkill(
        string name,
        UpdateSkillRequest request,
        [FromServices] SkillAuthoringService authoring)
    {
        var result = await authoring.UpdateAsync(name, request);
        if (!result.IsSuccess)
            return AgentProblemResults.From(result.Error!);

        var write = result.Value!;
        return Results.Ok(ToDetailResponse(write.Manifest, write.RawText));
    }

    private static async Task<IResult> UploadSkillFiles(
        string name,
        IFormFileCollection files,
        [FromServices] ISkillRegistry registry,
        [FromServices] ISkillFileStore fileStore,
        CancellationToken ct)
    {
        var manifest = registry.LoadSkill(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Skill '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in skill and cannot have files uploaded through this endpoint.");

        // An empty upload is rejected here, before any stream is opened, so the finally block
        // below has nothing to release in that case.
        if (files.Count == 0)
            return AgentProblemResults.BadRequest("At least one file is required.");

        // All streams are opened before saving and released in finally whether the save succeeds,
        // is rejected, or throws, so none stays open past the request.
        var uploads = files.Select(f => new SkillFileUpload(f.FileName, f.OpenReadStream(), f.ContentType)).ToList();
        try
        {
            // The store receives the skill's directory path and the wrapped uploads, and its
            // returned metadata is mapped into the response list in the order the store gives.
            var saved = await fileStore.SaveAsync(manifest.DirectoryPath, uploads, ct);
            return Results.Ok(saved.Select(ToFileResponse).ToList());
        }
        catch (InvalidSkillFileNameException ex)
        {
            return AgentProblemResults.BadRequest(ex.Message);
        }
        catch (DisallowedSkillFileExtensionException ex)
        {
            return AgentProblemResults.BadRequest(ex.Message);
        }
        catch (SkillFileTooLargeException ex)
        {
            return AgentProblemResults.PayloadTooLarge(ex.Message);
        }
        finally
        {
            // Each stream is released by calling DisposeAsync in turn, which also covers the case
            // where the store never read them.
            foreach (var upload in uploads)
                await upload.Content.DisposeAsync();
        }
    }

    private static async Task<IResult> ListSkillFiles(
        string name,
        [FromServices] ISkillRegistry registry,
        [FromServices] ISkillFileStore fileStore,
        CancellationToken ct)
    {
        var manifest = registry.LoadSkill(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Skill '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in skill and its files cannot be read through this endpoint.");

        // Listing needs the resolved directory path, which is why the registry lookup and the
        // built-in check come first.
        var files = await fileStore.ListAsync(manifest.DirectoryPath, ct);
        return Results.Ok(files.Select(ToFileResponse).ToList());
    }

    private static async Task<IResult> DeleteSkillFile(
        string name,
        string fileName,
        [FromServices] ISkillRegistry registry,
        [FromServices] ISkillFileStore fileStore,
        CancellationToken ct)
    {
        var manifest = registry.LoadSkill(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Skill '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in skill and its files cannot be deleted through this endpoint.");

        // The store reports false when the file does not exist, which maps to 404 rather than 204.
        return await fileStore.DeleteAsync(manifest.DirectoryPath, fileName, ct)
            ? Results.NoContent()
            : AgentProblemResults.NotFound($"File '{fileName}' not found in skill '{name}'.");
    }


    /// <summary>
    /// The metadata fields are copied one-to-one, including IsExecutable, so clients can see which
    /// uploaded files the store marks as executable.
    /// </summary>
    private static SkillFileResponse ToFileResponse(SkillFileMetadata m) =>
        new(m.Name, m.MimeType, m.SizeBytes, m.UploadedAt, m.IsExecutable);

    /// <summary>
    /// The path comes from SkillAuthoringService.SkillMdPath, so this handler and the authoring
    /// service resolve the same SKILL.md location for a manifest.
    /// </summary>
    private static string ReadRawText(SkillManifest manifest)
    {
        var filePath = SkillAuthoringService.SkillMdPath(manifest);
        // A missing SKILL.md yields empty raw text instead of an error, so the detail endpoint
        // still answers for a skill whose file was removed.
        return File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
    }

    /// <summary>
    /// Id and Name are both set from manifest.Name, so either value can serve as the {name} segment
    /// in the per-skill routes.
    /// </summary>
    private static SkillInfoResponse ToInfoResponse(SkillManifest manifest) => new(
        Id: manifest.Name,
        Name: manifest.Name,
        Description: manifest.Description,
        UserInvocable: manifest.UserInvocable,
        ModelInvocable: manifest.ModelInvocable,
        ForkContext: manifest.ForkContext,
        IsUserDefined: manifest.IsUserDefined,
        ReferenceFileCount: manifest.ReferenceFileCount);

    /// <summary>
    /// Instructions holds the parsed body and is empty when the manifest has no body, while RawText
    /// is the whole file text passed in by the caller.
    /// </summary>
    private static SkillDetailResponse ToDetailResponse(SkillManifest manifest, string rawText) => new(
        Id: manifest.Name,
        Name: manifest.Name,
        Description: manifest.Description,
        UserInvocable: manifest.UserInvocable,
        ModelInvocable: manifest.ModelInvocable,
        ForkContext: manifest.ForkContext,
        Instructions: manifest.Body ?? string.Empty,
        RawText: rawText,
        AllowedTools: manifest.AllowedTools,
        IsUserDefined: manifest.IsUserDefined,
        ReferenceFileCount: manifest.ReferenceFileCount);
}
