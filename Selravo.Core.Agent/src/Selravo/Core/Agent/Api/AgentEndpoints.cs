/*
 * Exposes the agent feature over HTTP, mapping each handler twice: under the app-facing prefix and
 * under the legacy prefix. Every group passes through AgentActingUserFilter. The chat handler
 * builds one user message from the typed text, pointer lines for @-references, inlined bytes for
 * images and PDFs, and the ambient UI block. It keeps the typed text as display metadata and
 * streams runtime events as server-sent events with heartbeats. The thread handlers read that
 * metadata back to rebuild what the user saw. Create and update of agents go through
 * AgentAuthoringService, while delete and duplicate work on the definition files directly and then
 * reload the registry so later reads see the change.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Models;
using Microsoft.AspNetCore.Http.HttpResults;
using Selravo.Core.Agent.Runtime;
using System.Collections;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Agents.AI;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Minimal API endpoints for the AI agent feature.
/// </summary>
internal static partial class AgentEndpoints
{
    private const string Component = "Gage";

    /// <summary>Metadata key for persisting rich display data on user messages, so thread reconstruction can restore the pill display and context.</summary>
    private const string DisplayMetadataKey = "display";

    /// <summary>
    /// Maps routes at both <c>/app/v1/agent</c> (canonical, app-facing) and
    /// <c>/api/agent</c> (legacy loopback API).
    /// </summary>
    public static void MapAgentEndpoints(this IEndpointRouteBuilder app)
    {
        // Both calls map the same handlers; only the route prefix and the operation names differ,
        // since N appends "Legacy" for the second group.
        MapAgentEndpoints(app, "/app/v1/agent", legacy: false);
        MapAgentEndpoints(app, "/api/agent",     legacy: true);
    }

    private static void MapAgentEndpoints(IEndpointRouteBuilder app, string prefix, bool legacy)
    {
        // OpenAPI requires unique operation names per spec. Append "Legacy" on the
        // /api/* group so source generators do not collide.
        string N(string name) => legacy ? $"{name}Legacy" : name;

        // Group settings apply to every route mapped below, so the acting-user filter runs before
        // each handler in this group.
        var group = app
            .MapGroup(prefix)
            .WithGroupName("ui")
            .WithTags("Agent")
            .ExcludeFromDescription() // hide from user docs — internal/app-facing endpoints
            .AddEndpointFilter<AgentActingUserFilter>();

        group.MapGet("/status", GetStatus)
            .WithName(N("AgentGetStatus"))
            .WithSummary("Report whether the agent runtime is configured and usable");

        group.MapGet("/agents", GetAgents)
            .WithName(N("AgentGetAgents"))
            .WithSummary("List available agents from the registry");

        group.MapGet("/models", GetModels)
            .WithName(N("AgentGetModels"))
            .WithSummary("List the models available for custom-agent authoring");

        group.MapPost("/chat", PostChat)
            .WithName(N("AgentChat"))
            .WithSummary("Send a message to the agent and receive a streamed response");

        group.MapGet("/threads", GetThreads)
            .WithName(N("AgentGetThreads"))
            .WithSummary("List all conversation threads");

        group.MapDelete("/threads/{threadId}", DeleteThread)
            .WithName(N("AgentDeleteThread"))
            .WithSummary("Delete a conversation thread");

        group.MapGet("/threads/{threadId}/messages", GetThreadMessages)
            .WithName(N("AgentGetThreadMessages"))
            .WithSummary("Get all messages in a thread for session restore");
    }

    /// <summary>
    /// Authoring endpoints (create / read / update / delete / duplicate) for user-defined
    /// agents. Separate from <see cref="MapAgentEndpoints(IEndpointRouteBuilder)"/> so the host
    /// can register them independently.
    /// </summary>
    public static void MapAgentAuthoringEndpoints(this IEndpointRouteBuilder app)
    {
        MapAgentAuthoringEndpoints(app, "/app/v1/agent", legacy: false);
        MapAgentAuthoringEndpoints(app, "/api/agent",     legacy: true);
    }

    private static void MapAgentAuthoringEndpoints(IEndpointRouteBuilder app, string prefix, bool legacy)
    {
        string N(string name) => legacy ? $"{name}Legacy" : name;

        // Same shape as the runtime group, but under group name "agent" rather than "ui"; the
        // filter again covers every authoring route.
        var group = app
            .MapGroup(prefix)
            .WithGroupName("agent")
            .WithTags("Agent")
            .ExcludeFromDescription()
            .AddEndpointFilter<AgentActingUserFilter>();

        group.MapPost("/agents", CreateAgent)
            .WithName(N("AgentCreateAgent"))
            .WithSummary("Create a new agent definition file");

        group.MapGet("/agents/{name}", GetAgentDetail)
            .WithName(N("AgentGetAgentDetail"))
            .WithSummary("Read a single user-defined agent's full definition, including its raw file text");

        group.MapPatch("/agents/{name}", UpdateAgent)
            .WithName(N("AgentUpdateAgent"))
            .WithSummary("Update a user-defined agent's definition file");

        group.MapGet("/tools", GetToolCatalog)
            .WithName(N("AgentGetToolCatalog"))
            .WithSummary("List the registered tool providers and the tools within each, filtered by the caller's roles");

        group.MapDelete("/agents/{name}", DeleteAgent)
            .WithName(N("AgentDeleteAgent"))
            .WithSummary("Delete a user-defined agent's definition file");

        group.MapPost("/agents/{name}/duplicate", DuplicateAgent)
            .WithName(N("AgentDuplicateAgent"))
            .WithSummary("Duplicate a user-defined agent's definition file under a new name");
    }

    /// <summary>
    /// Awaits the readiness probe and flattens its steps into DTOs, then adds the transcription
    /// service's availability flag to the same response.
    /// </summary>
    private static async Task<IResult> GetStatus(
        IAgentReadinessProbe probe,
        ITranscriptionService transcription,
        CancellationToken ct)
    {
        var readiness = await probe.CheckAsync(ct);

        return Results.Ok(new AgentStatusResponse(
            readiness.Ready,
            readiness.Summary,
            readiness.Steps.Select(s => new AgentSetupStepDto(s.Title, s.Detail, s.Satisfied)).ToList(),
            transcription.IsAvailable));
    }

    private static IResult GetAgents(IAgentRegistry registry)
    {
        // Sorted via the canonical AgentOrdering so the registry's display order remains the
        // source of truth across every consumer of the manifest set.
        var agents = AgentOrdering.InDisplayOrder(registry.GetAvailableAgents())
            .Select(a => new AgentInfoResponse(a.Name, a.Name, a.Description, a.Icon, a.Color, a.Model, a.IsUserDefined, a.DisplayOrder))
            .ToList();

        return Results.Ok(agents);
    }

    private static IResult GetModels(IAgentModelCatalog modelCatalog)
    {
        // Passes through the catalog's managed flag and default handle, and maps each model to its
        // handle and display name.
        var response = new AgentModelCatalogResponse(
            modelCatalog.IsManaged,
            modelCatalog.Models.Select(m => new AgentModelOptionResponse(m.Handle, m.DisplayName)).ToList(),
            modelCatalog.DefaultHandle);
        return Results.Ok(response);
    }

    /// <summary>
    /// Runs one user turn and streams the agent's events as server-sent events (<c>data: {json}</c>),
    /// with keep-alive comments while the run is silent. The message carries the pointer lines of its
    /// @-references and the ambient UI block; what the user typed is kept as display metadata for
    /// thread restore. A session is titled from its first successful turn.
    /// </summary>
    private static async Task<IResult> PostChat(
        AgentChatRequest request,
        HttpContext httpContext,
        [FromServices] IAgentRuntime runtime,
        [FromServices] IAgentRegistry registry,
        [FromServices] ISessionFileStore fileStore,
        [FromServices] ISessionStore sessionStore,
        [FromServices] AgentResilienceOptions resilience,
        CancellationToken ct)
    {
        // Both checks run before any streaming header is set, so a whitespace-only thread id or
        // message still gets an ordinary 400 problem response.
        if (string.IsNullOrWhiteSpace(request.ThreadId))
            return AgentProblemResults.BadRequestForField("threadId", "A thread id is required.");
        if (string.IsNullOrWhiteSpace(request.Message))
            return AgentProblemResults.BadRequestForField("message", "A message is required.");

        // No agent named: the host's first agent in display order. A named agent that does not
        // exist is reported by the runtime as a stream error event.
        var agentId = string.IsNullOrWhiteSpace(request.AgentId)
            ? AgentOrdering.InDisplayOrder(registry.GetAvailableAgents()).FirstOrDefault()?.Name
            : request.AgentId;
        // Reached only when no agent was named and the registry lists none; a named agent skips
        // this check entirely.
        if (agentId is null)
            return AgentProblemResults.NotFound("No agent is available on this host.");

        // The text part is built separately and inserted at the front later; this list first
        // collects only the DataContent items added while references resolve.
        var userContent = new List<AIContent>();
        var attachments = new List<AttachmentMetadataDto>();
        var text = new System.Text.StringBuilder(request.Message);
        // A null reference list counts as empty. Each reference appends a pointer line even when
        // it cannot be resolved, but only resolved files add attachment metadata.
        foreach (var reference in request.References ?? [])
        {
            var resolved = await AppendReferenceAsync(request.SessionId, reference, fileStore, userContent, ct);
            text.Append("\n\n").Append(resolved.PointerLine);
            if (resolved.Attachment is not null)
                attachments.Add(resolved.Attachment);
        }

        // The ambient UI block goes after all pointer lines, so the order is typed message,
        // references, then UI context, each separated by a blank line.
        if (UiContextRenderer.Render(request.UiContext) is { } ambient)
            text.Append("\n\n").Append(ambient);

        // Inserting at index 0 puts the text ahead of any inlined file data. The display metadata
        // keeps the raw typed message, the UI context and the attachment list (null when empty),
        // not the expanded text the agent receives.
        userContent.Insert(0, new TextContent(text.ToString())
        {
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                [DisplayMetadataKey] = new MessageDisplayMetadata(
                    request.Message, request.UiContext, attachments.Count > 0 ? attachments : null)
            }
        });

        // The client context is copied into a new dictionary, and the session and instance ids,
        // when present, overwrite any entries under the same keys.
        var parameters = new Dictionary<string, string>(request.Context ?? new Dictionary<string, string>());
        if (!string.IsNullOrWhiteSpace(request.SessionId))
            parameters["_sessionId"] = request.SessionId;
        if (!string.IsNullOrWhiteSpace(request.InstanceId))
            parameters["_instanceId"] = request.InstanceId;

        // The runtime receives only the agent id; the display name is set to the same string.
        var definition = new AgentDefinition { AgentId = agentId, Name = agentId };

        // From here on the response is an event stream. Buffering is disabled so each flushed
        // frame reaches the client immediately.
        var response = httpContext.Response;
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        httpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

        var sawError = false;
        // WithHeartbeats interleaves keep-alive frames into the runtime's events whenever the run
        // stays silent for the configured heartbeat interval.
        await foreach (var evt in runtime
                           .ProcessMessageAsync(definition, request.ThreadId, userContent, parameters, ct: ct)
                           .WithHeartbeats(resilience.HeartbeatInterval, ct))
        {
            // Keep-alives are already SSE comment frames; every other chunk is one JSON event.
            if (evt.StartsWith(':'))
            {
                // Heartbeat frames are written exactly as received, with no data prefix or added
                // terminator.
                await response.WriteAsync(evt, ct);
            }
            else
            {
                // The flag is sticky: one error event anywhere in the stream is enough to suppress
                // the session title below.
                sawError |= IsErrorEvent(evt);
                await response.WriteAsync($"data: {evt}\n\n", ct);
            }

            // Flushing after each frame lets events and heartbeats arrive as they happen instead
            // of accumulating.
            await response.Body.FlushAsync(ct);
        }

        // The title is set only if no error event was seen and a session id was sent. onlyIfUnset
        // keeps a title that already exists, and CancellationToken.None means this write ignores
        // the request's cancellation.
        if (!sawError && !string.IsNullOrWhiteSpace(request.SessionId))
            await sessionStore.SetSessionTitleAsync(request.SessionId, DeriveSessionTitle(request.Message), onlyIfUnset: true, CancellationToken.None);

        // The body has already been written by hand, so the handler returns a result that writes
        // nothing more.
        return Results.Empty;
    }

    /// <summary>
    /// Checks whether a serialized stream chunk is a typed error event: a JSON object whose
    /// "type" member is the string "error". Chunks that are not valid JSON are not errors.
    /// </summary>
    private static bool IsErrorEvent(string chunk)
    {
        // Examples: {"type":"error"} gives true; {"type":1} gives false because the member is not
        // a string; [1] gives false because the root is not an object; malformed text throws
        // JsonException and gives false.
        try
        {
            using var document = JsonDocument.Parse(chunk);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String
                && type.ValueEquals("error");
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves an @-reference against the session's uploaded files. Every resolved file is
    /// represented by a file-path pointer line so the agent can locate the file with its tools;
    /// vision-capable attachments (images, PDFs) are additionally inlined as DataContent for
    /// multimodal delivery.
    /// </summary>
    private static async Task<ResolvedReference> AppendReferenceAsync(
        string? sessionId,
        string reference,
        ISessionFileStore fileStore,
        List<AIContent> userContent,
        CancellationToken ct)
    {
        // With no session id the path stays null, and the reference falls straight through to the
        // not-found pointer.
        string? resolvedPath = null;
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // Any exception from path resolution is treated the same as the file being absent.
            try
            {
                resolvedPath = fileStore.ResolvePath(sessionId, reference);
            }
            catch
            {
                resolvedPath = null;
            }
        }

        // An unresolved reference adds no content and carries no attachment; only its pointer line
        // reaches the message.
        if (resolvedPath is null)
        {
            return new ResolvedReference(
                $"[@{reference} — file not found in this session; it may have been removed or never uploaded]",
                null);
        }

        // The size shown in the pointer line and the size stored in the attachment metadata both
        // come from this FileInfo's Length.
        var info = new FileInfo(resolvedPath);
        var mimeType = SessionFileMimeTypes.ResolveByExtension(info.Extension);

        var pointerLine =
            $"[@{reference} — file available at {resolvedPath} ({mimeType}, {FormatFileSize(info.Length)}); read it with your file tools]";

        // Vision files are read fully into memory and added as DataContent named after the
        // reference, in addition to the pointer line.
        if (IsVisionCapable(mimeType))
        {
            var bytes = await File.ReadAllBytesAsync(resolvedPath, ct);
            userContent.Add(new DataContent(bytes, mimeType) { Name = reference });
        }

        return new ResolvedReference(
            pointerLine,
            new AttachmentMetadataDto(reference, mimeType, info.Length));
    }

    /// <summary>
    /// Case-insensitive: "IMAGE/PNG" and "application/PDF" both qualify, while "text/plain" does
    /// not.
    /// </summary>
    private static bool IsVisionCapable(string mimeType) =>
        mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Examples: 512 gives "512 B", 1536 gives "1.5 KB", and 1048576 gives "1.0 MB". The one
    /// decimal place follows the current culture's separator.
    /// </summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        >= 1024 * 1024 => $"{bytes / (1024.0 * 1024.0):F1} MB",
        >= 1024        => $"{bytes / 1024.0:F1} KB",
        _              => $"{bytes} B"
    };

    #region Agent Authoring Endpoints

    /// <summary>
    /// Validation and file writing happen inside the authoring service; any failure it reports is
    /// mapped to a problem response.
    /// </summary>
    private static async Task<IResult> CreateAgent(
        CreateAgentRequest request,
        [FromServices] AgentAuthoringService authoring)
    {
        var result = await authoring.CreateAsync(request);
        if (!result.IsSuccess)
            return AgentProblemResults.From(result.Error!);

        var detail = result.Value!;
        // The Location header uses the canonical prefix even when the request came through the
        // legacy route.
        var location = $"/app/v1/agent/agents/{detail.Manifest.Name}";
        return Results.Created(location, ToDetailResponse(detail.Manifest, detail.RawText, detail.Instructions));
    }

    private static IResult GetAgentDetail(string name, IAgentRegistry registry)
    {
        var manifest = registry.LoadAgent(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Agent '{name}' not found.");
        // Built-in agents are rejected with 403, even though the registry returned them.
        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in agent and cannot be read through this endpoint.");

        // A manifest whose file no longer exists returns an empty raw text instead of an error,
        // and its instructions fall back to the manifest body.
        var rawText = File.Exists(manifest.FilePath) ? File.ReadAllText(manifest.FilePath) : string.Empty;
        return Results.Ok(ToDetailResponse(manifest, rawText));
    }

    private static async Task<IResult> UpdateAgent(
        string name,
        UpdateAgentRequest request,
        [FromServices] AgentAuthoringService authoring)
    {
        // The name in the route identifies the agent to edit; the request fields carry the
        // changes, and success returns the rewritten file text.
        var result = await authoring.UpdateAsync(name, request);
        if (!result.IsSuccess)
            return AgentProblemResults.From(result.Error!);

        var detail = result.Value!;
        return Results.Ok(ToDetailResponse(detail.Manifest, detail.RawText, detail.Instructions));
    }

    private static IResult DeleteAgent(string name, IAgentRegistry registry)
    {
        var manifest = registry.GetAgent(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Agent '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in agent and cannot be deleted through this endpoint.");

        // File.Delete does not throw when the file is already gone. The reload then lets the
        // registry drop the agent.
        File.Delete(manifest.FilePath);
        registry.Reload();
        return Results.NoContent();
    }

    private static async Task<IResult> DuplicateAgent(
        string name,
        DuplicateAgentRequest request,
        [FromServices] IAgentRegistry registry,
        [FromServices] AgentAuthoringService authoring)
    {
        // Checks run in a fixed order: the source exists, it is user-defined, the new name is
        // valid, any supplied description is not blank, a user directory is configured, and no
        // agent already uses the name.
        var manifest = registry.GetAgent(name);
        if (manifest is null)
            return AgentProblemResults.NotFound($"Agent '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AgentProblemResults.Forbidden($"'{name}' is a built-in agent and cannot be duplicated through this endpoint.");

        var nameError = AgentAuthoringService.ValidateName(request.NewName, "newName");
        if (nameError is not null)
            return AgentProblemResults.From(nameError);

        // A null description passes; only a description that is supplied but blank is rejected.
        if (request.Description is not null && string.IsNullOrWhiteSpace(request.Description))
            return AgentProblemResults.BadRequestForField("description", "Description cannot be empty.");

        var userDirectory = authoring.UserDirectory;
        if (userDirectory is null)
            return AgentProblemResults.InternalError("No agent directory configured.");

        var collision = authoring.FindNameCollision(request.NewName);
        if (collision is not null)
            return AgentProblemResults.From(collision);

        // CreateDirectory does nothing when the directory already exists. The new file is named
        // after the new agent with an .md extension.
        Directory.CreateDirectory(userDirectory);
        var newFilePath = Path.Combine(userDirectory, $"{request.NewName}.md");

        // Duplication never overwrites — FindNameCollision is the gate, so we always write
        // to a fresh path by construction.
        var sourceRaw = await File.ReadAllTextAsync(manifest.FilePath);
        // Builds the new file by editing the source text with the requested fields and the new
        // name; model is passed as null.
        var edit = AgentFrontmatterWriter.ApplyEdit(
            sourceRaw,
            description: request.Description,
            instructions: request.Instructions,
            icon: request.Icon,
            color: request.Color,
            model: null,
            tools: request.Tools,
            maxToolRounds: request.MaxToolRounds,
            displayOrder: request.DisplayOrder,
            name: request.NewName);
        // A failed frontmatter edit becomes a 400 on the "frontmatter" field, and nothing has been
        // written at that point.
        if (!edit.IsSuccess)
            return AgentProblemResults.BadRequestForField("frontmatter", edit.Error!);

        await File.WriteAllTextAsync(newFilePath, edit.Content);
        // After the reload, LoadAgent confirms the registry can parse the new file. If it cannot,
        // the response is 500, but the file stays on disk.
        registry.Reload();

        var baked = registry.LoadAgent(request.NewName);
        if (baked is null)
            return AgentProblemResults.InternalError("Agent file was duplicated but the registry failed to load it.");

        return Results.Created(
            $"/app/v1/agent/agents/{request.NewName}",
            ToDetailResponse(baked, edit.Content));
    }

    /// <summary>
    /// Read-only listing of every registered tool provider with its tools, filtered by the caller's roles.
    /// <para>
    /// Role-gated providers the caller lacks are omitted entirely, so builders only see tools they
    /// are permitted to attach to an agent.
    /// </para>
    /// </summary>
    private static IResult GetToolCatalog(
        [FromServices] IEnumerable<IToolProvider> providers,
        [FromServices] IAgentExecutionContext? executionContext = null)
    {
        // Providers are first filtered against the caller's roles, using the execution context,
        // which may be null. Tools within each provider and the providers themselves are then
        // sorted by name, ignoring case.
        var response = ToolScopeResolver.FilterByRequiredRole(providers, executionContext)
            .Select(p => new ToolCatalogProviderResponse(
                p.Name,
                p.GetTools()
                    .Select(t => new ToolCatalogToolResponse(
                        ToolCatalogNaming.ToFriendlyToolName(p.Name, t.Name),
                        t.Description))
                    .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Results.Ok(response);
    }

    /// <summary>
    /// Id and Name both come from the manifest name. Instructions take the explicit argument first,
    /// then the manifest body, then an empty string.
    /// </summary>
    private static AgentDetailResponse ToDetailResponse(AgentManifest manifest, string rawText, string? instructions = null) => new(
        Id: manifest.Name,
        Name: manifest.Name,
        Description: manifest.Description,
        Icon: manifest.Icon,
        Color: manifest.Color,
        Model: manifest.Model,
        Instructions: instructions ?? manifest.Body ?? string.Empty,
        RawText: rawText,
        Tools: manifest.Tools,
        MaxToolRounds: manifest.MaxToolRounds,
        IsUserDefined: manifest.IsUserDefined,
        DisplayOrder: manifest.DisplayOrder);

    #endregion

    #region Thread Endpoints

    private static IResult GetThreads(
        IThreadStore threadStore)
    {
        // The projection below is lazy, so the message counts are read while the response is
        // serialized.
        var threads = threadStore.GetAllThreads();

        var response = threads.Select(t => new AgentThreadResponse(
            t.ThreadId,
            t.CreatedAt,
            t.LastActivityAt,
            t.Messages.Count));

        return Results.Ok(response);
    }

    /// <summary>Derives the sidebar title for a thread from its first user message: whitespace
    /// normalized, cut at a word boundary near 60 characters, ellipsised when cut.</summary>
    internal static string DeriveSessionTitle(string message)
    {
        // Example: "  Hello\n\t world " becomes "Hello world". The message must not be null;
        // PostChat only calls this after rejecting a blank message.
        var normalized = System.Text.RegularExpressions.Regex.Replace(message.Trim(), @"\s+", " ");
        if (normalized.Length <= 60)
            return normalized;

        // For long input, the first 60 characters are cut back to the last space, but only if that
        // space is at index 30 or later. A 70-letter single word keeps the hard 60-character cut,
        // plus "…".
        var slice = normalized[..60];
        var lastSpace = slice.LastIndexOf(' ');
        if (lastSpace >= 30)
            slice = slice[..lastSpace];

        return slice.TrimEnd() + "…";
    }

    private static IResult DeleteThread(
        string threadId,
        IThreadStore threadStore)
    {
        // A false result from the store becomes a 404 naming the thread id.
        var deleted = threadStore.DeleteThread(threadId);
        if (!deleted)
            return AgentProblemResults.NotFound($"Thread '{threadId}' not found.");

        return Results.NoContent();
    }

    private static IResult GetThreadMessages(
        string threadId,
        IThreadStore threadStore)
    {
        var thread = threadStore.GetThread(threadId);
        // An unknown thread returns 200 with an empty array, unlike DeleteThread, which returns
        // 404.
        if (thread is null)
            return Results.Ok(Array.Empty<ThreadMessageResponse>());

        var response = thread.Messages.Select(msg =>
        {
            // Tool call arguments are re-serialized to a JSON string, and tool results are reduced
            // to their ToString text.
            var toolCalls = msg.Contents
                .OfType<FunctionCallContent>()
                .Select(fc => new ToolCallDto(
                    fc.CallId,
                    fc.Name,
                    fc.Arguments is not null ? JsonSerializer.Serialize(fc.Arguments) : null))
                .ToList();

            var toolResults = msg.Contents
                .OfType<FunctionResultContent>()
                .Select(fr => new ToolResultDto(
                    fr.CallId,
                    fr.Result?.ToString()))
                .ToList();

            // Check for persisted display metadata on this message (preserves reference
            // display data across service restarts when metadata is stored on messages).
            var textContents = msg.Contents
                .OfType<TextContent>()
                .ToList();

            var displayMeta = ExtractDisplayMetadata(textContents);

            string? displayText;
            List<AttachmentMetadataDto> references;
            // With metadata, the text shown is what the user typed, not the expanded message.
            // Without it, all text parts are joined and each DataContent becomes an attachment,
            // with fallback name and media type.
            if (displayMeta is not null)
            {
                displayText = displayMeta.DisplayText;
                references = displayMeta.References ?? [];
            }
            else
            {
                displayText = string.Join("", textContents.Select(tc => tc.Text));
                references = msg.Contents
                    .OfType<DataContent>()
                    .Select(dc => new AttachmentMetadataDto(
                        dc.Name ?? "attachment",
                        dc.MediaType ?? "application/octet-stream",
                        dc.Data.Length))
                    .ToList();
            }
            var uiContext = displayMeta?.UiContext;

            // Empty tool, result and attachment lists and empty text are sent as null, and
            // Timestamp is never filled.
            return new ThreadMessageResponse(
                Role: msg.Role.Value,
                Text: string.IsNullOrEmpty(displayText) ? null : displayText,
                Timestamp: null,
                ToolCalls: toolCalls.Count > 0 ? toolCalls : null,
                ToolResults: toolResults.Count > 0 ? toolResults : null,
                Attachments: references.Count > 0 ? references : null,
                UiContext: uiContext);
        }).ToList();

        return Results.Ok(response);
    }

    /// <summary>Extracts persisted display metadata from AIContent AdditionalProperties, deserializing from JsonElement.</summary>
    private static MessageDisplayMetadata? ExtractDisplayMetadata(List<TextContent> textContents)
    {
        // The first text content that has the display key decides the result, even if its value
        // cannot be read.
        foreach (var tc in textContents)
        {
            if (tc.AdditionalProperties is not { } props || !props.TryGetValue(DisplayMetadataKey, out var raw))
                continue;

            // An in-memory message holds the typed record. After a round trip through storage the
            // value is a JsonElement, which is deserialized with the library's default options;
            // any other type gives null.
            return raw switch
            {
                MessageDisplayMetadata typed => typed,
                JsonElement element => JsonSerializer.Deserialize<MessageDisplayMetadata>(element, AIJsonUtilities.DefaultOptions),
                _ => null
            };
        }
        return null;
    }

    #endregion

    /// <summary>Serializable display metadata attached to user messages for thread reconstruction after page reload.</summary>
    private sealed record MessageDisplayMetadata(
        string DisplayText,
        UiContextDto? UiContext,
        List<AttachmentMetadataDto>? References);

    /// <summary>Result of resolving a single @-reference against a session's uploaded files.</summary>
    private sealed record ResolvedReference(string PointerLine, AttachmentMetadataDto? Attachment);
}
