/*
 * Four routes under a session-scoped files path each pass their work to the injected
 * ISessionFileStore and turn its typed exceptions into ProblemDetails responses through
 * AgentProblemResults. Upload opens one stream per form file, hands them all to the store in a
 * single call, and disposes them in a finally block whether the save succeeds or throws. Store
 * metadata is projected to the response shape by ToResponse. Only the versioned path is mapped
 * here, with no legacy twin and no acting-user filter on the group.
 */
using System.Linq;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Session-scoped file endpoints: upload, list, delete and clear a session's files, all kept in the
/// `ISessionFileStore` store.
/// </summary>
internal static class AgentSessionFileEndpoints
{
    public static void MapAgentSessionFileEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/app/v1/agent/sessions/{sessionId}/files")
            .WithGroupName("ui").WithTags("Agent Session Files").ExcludeFromDescription();

        group.MapPost("/", async (
            string sessionId,
            IFormFileCollection files,
            ISessionFileStore fileStore,
            CancellationToken ct) =>
        {
            // An empty form is rejected before any stream is opened, so the store never receives
            // zero uploads.
            if (files.Count == 0)
            {
                return AgentProblemResults.BadRequest("At least one file is required.");
            }

            // ToList forces every stream to open exactly once, so the finally loop disposes the
            // same streams the store read; a lazy Select would open fresh streams on each
            // enumeration.
            var uploads = files.Select(f => new SessionFileUpload(f.FileName, f.OpenReadStream(), f.ContentType)).ToList();
            try
            {
                // A bad file name or too many files gives 400, an oversized file gives 413, and
                // any other exception propagates after the finally block has disposed the streams.
                var saved = await fileStore.SaveAsync(sessionId, uploads, ct);
                return Results.Ok(saved.Select(ToResponse).ToList());
            }
            catch (InvalidSessionFileNameException ex)
            {
                return AgentProblemResults.BadRequest(ex.Message);
            }
            catch (TooManySessionFilesException ex)
            {
                return AgentProblemResults.BadRequest(ex.Message);
            }
            catch (SessionFileTooLargeException ex)
            {
                return AgentProblemResults.PayloadTooLarge(ex.Message);
            }
            finally
            {
                // Dispose the streams opened for the upload once the store is done with them.
                foreach (var upload in uploads)
                {
                    await upload.Content.DisposeAsync();
                }
            }
        })
            .WithName("UploadAgentSessionFiles")
            .WithSummary("Upload one or more files to a session")
            .DisableAntiforgery();

        group.MapGet("/", async (string sessionId, ISessionFileStore fileStore, CancellationToken ct) =>
        {
            try
            {
                var files = await fileStore.ListAsync(sessionId, ct);
                return Results.Ok(files.Select(ToResponse).ToList());
            }
            catch (InvalidSessionFileNameException ex)
            {
                return AgentProblemResults.BadRequest(ex.Message);
            }
        })
            .WithName("ListAgentSessionFiles")
            .WithSummary("List a session's files");

        group.MapDelete("/{fileName}", async (string sessionId, string fileName, ISessionFileStore fileStore, CancellationToken ct) =>
        {
            try
            {
                // A false result from the store means no such file exists, so it becomes a 404
                // rather than an error.
                return await fileStore.DeleteAsync(sessionId, fileName, ct)
                    ? Results.NoContent()
                    : AgentProblemResults.NotFound($"File '{fileName}' not found in session '{sessionId}'.");
            }
            catch (InvalidSessionFileNameException ex)
            {
                return AgentProblemResults.BadRequest(ex.Message);
            }
        })
            .WithName("DeleteAgentSessionFile")
            .WithSummary("Delete a single session file");

        group.MapDelete("/", async (string sessionId, ISessionFileStore fileStore, CancellationToken ct) =>
        {
            try
            {
                // Returns 204 whether or not the session had any files, because ClearAsync reports
                // no count or result.
                await fileStore.ClearAsync(sessionId, ct);
                return Results.NoContent();
            }
            catch (InvalidSessionFileNameException ex)
            {
                return AgentProblemResults.BadRequest(ex.Message);
            }
        })
            .WithName("ClearAgentSessionFiles")
            .WithSummary("Delete all files in a session");
    }

    /// <summary>
    /// Copies the four metadata fields into the response record and adds nothing else.
    /// </summary>
    private static SessionFileResponse ToResponse(SessionFileMetadata m) =>
        new(m.Name, m.MimeType, m.SizeBytes, m.UploadedAt);
}
