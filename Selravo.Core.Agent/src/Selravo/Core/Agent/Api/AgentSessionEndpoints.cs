using System.Linq;
using Microsoft.AspNetCore.Http.Features;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Endpoints for agent session CRUD and instance management.
/// Sessions group agent instances (tabs) under a shared thread-grouping id.
/// </summary>
internal static class AgentSessionEndpoints
{
    /// <summary>Maps one `ui`-tagged route group under the versioned path plus the deprecated `/api/` path.
    /// </summary>
    public static void MapAgentSessionEndpoints(this IEndpointRouteBuilder app)
    {
        // Both calls register the same handlers, so any behaviour change here applies to the
        // versioned path and the legacy path alike.
        MapAgentSessionEndpoints(app, "/app/v1/agent/sessions", legacy: false);
        MapAgentSessionEndpoints(app, "/api/agent/sessions", legacy: true);
    }

    private static void MapAgentSessionEndpoints(IEndpointRouteBuilder app, string prefix, bool legacy)
    {
        // A route's name must be unique — `/api/` is the versioned path's exact twin, so its names carry a
        // `Legacy` suffix; without it the two registrations collide at startup.
        string N(string name) => legacy ? name + "Legacy" : name;

        // Every route in this group is attributed to the acting user via AgentActingUserFilter.
        var group = app.MapGroup(prefix).WithGroupName("ui").WithTags("Agent Sessions").ExcludeFromDescription();
        // The filter is attached to the group, so it applies to every route mapped below and to
        // both prefixes.
        group.AddEndpointFilter<AgentActingUserFilter>();

        // POST / — Create a new session
        group.MapPost("/", async (ISessionStore sessionStore, CancellationToken ct) =>
        {
            var session = await sessionStore.CreateSessionAsync(ct);
            // The Location header always uses the versioned path, even when the session was
            // created through the legacy /api/ route.
            return Results.Created($"/app/v1/agent/sessions/{session.SessionId}", new CreateSessionResponse(session.SessionId));
        })
            .WithName(N("CreateAgentSession"))
            .WithSummary("Create a new agent session");

        // GET / — List the caller's conversations that contain at least one message, in the order the
        // store returns them. Sessions whose instances have no messages at all are dropped here.
        group.MapGet("/", async (ISessionStore sessionStore, IThreadStore threadStore, CancellationToken ct) =>
        {
            var sessions = await sessionStore.ListSessionsAsync(ct);
            // Instances.Count counts every instance, including closed ones and ones with no
            // messages. Names are trimmed of blanks and deduplicated case-sensitively, so
            // "Writer", "writer", "Writer" yields two entries.
            var result = sessions
                .Where(s => s.Instances.Any(i =>
                {
                    // This runs once per instance, inside the filter. Any stops at the first
                    // instance with messages. A missing thread or a null Messages list counts as
                    // empty.
                    var thread = threadStore.GetThread(i.ThreadId);
                    return thread?.Messages is { Count: > 0 };
                }))
                .Select(s => new AgentSessionSummaryResponse(
                    s.SessionId,
                    s.Title,
                    s.CreatedAt,
                    s.LastActivityAt,
                    s.Instances.Count,
                    s.Instances.Select(i => i.Name)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct(StringComparer.Ordinal)
                        .ToList()))
                .ToList();
            return Results.Ok(result);
        })
            .WithName(N("ListAgentSessions"))
            .WithSummary("List the caller's conversations that have a message in them, most recently active first");

        // PATCH /{sessionId} — Rename a conversation: set its `title`, which the conversation list uses
        // as its label.
        group.MapPatch("/{sessionId}", async (string sessionId, RenameSessionRequest request, ISessionStore sessionStore, CancellationToken ct) =>
        {
            // A false result from the store is reported as a missing session.
            if (!await sessionStore.SetSessionTitleAsync(sessionId, request.Title, false, ct))
            {
                return AgentProblemResults.NotFound($"Session '{sessionId}' not found.");
            }
            return Results.NoContent();
        })
            .WithName(N("RenameAgentSession"))
            .WithSummary("Rename a conversation");

        // GET /{sessionId} — Retrieve a session with its instances
        group.MapGet("/{sessionId}", async (string sessionId, ISessionStore sessionStore, CancellationToken ct) =>
        {
            var session = await sessionStore.GetSessionAsync(sessionId, ct);
            if (session is null)
            {
                return AgentProblemResults.NotFound($"Session '{sessionId}' not found.");
            }
            var response = new AgentSessionResponse(
                session.SessionId,
                session.CreatedAt,
                session.LastActivityAt,
                session.Instances.Select(i => new SessionInstanceResponse(
                    i.InstanceId, i.AgentId, i.Name, i.Description, i.Icon, i.Color, i.ThreadId, i.CreatedAt,
                    i.ParentInstanceId, i.ClosedAt)).ToList(),
                session.Title);
            return Results.Ok(response);
        })
            .WithName(N("GetAgentSession"))
            .WithSummary("Retrieve a session and its agent instances");

        // POST /{sessionId}/instances — Add an agent instance to a session
        group.MapPost("/{sessionId}/instances", async (string sessionId, AddInstanceRequest request, ISessionStore sessionStore, CancellationToken ct) =>
        {
            // CreatedAt is stamped by the server. InstanceId and ThreadId are taken from the
            // request as given. A false result is reported as a missing session.
            var added = await sessionStore.AddInstanceAsync(sessionId, new AgentInstanceRecord
            {
                InstanceId = request.InstanceId,
                AgentId = request.AgentId,
                Name = request.Name,
                Description = request.Description,
                Icon = request.Icon,
                Color = request.Color,
                ThreadId = request.ThreadId,
                CreatedAt = DateTime.UtcNow,
            }, ct);
            if (!added)
            {
                return AgentProblemResults.NotFound($"Session '{sessionId}' not found.");
            }
            // Like the create route, Location always names the versioned path and the response has
            // no body.
            return Results.Created($"/app/v1/agent/sessions/{sessionId}/instances/{request.InstanceId}", null);
        })
            .WithName(N("AddAgentInstance"))
            .WithSummary("Add an agent instance to a session");

        // PATCH /{sessionId}/instances/{instanceId} — Close (or reopen) an agent instance. The
        // instance's thread is kept; `Closed: false` reopens it. Body: `{ "closed": true }`.
        group.MapPatch("/{sessionId}/instances/{instanceId}", async (string sessionId, string instanceId, SetInstanceClosedRequest request, ISessionStore sessionStore, CancellationToken ct) =>
        {
            // A null record yields the same 404 whether the session or the instance is missing.
            var record = await sessionStore.SetInstanceClosedAsync(sessionId, instanceId, request.Closed, ct);
            if (record is null)
            {
                return AgentProblemResults.NotFound($"Instance '{instanceId}' not found in session '{sessionId}'.");
            }
            return Results.NoContent();
        })
            .WithName(N("SetAgentInstanceClosed"))
            .WithSummary("Close or reopen an agent instance, keeping its thread");

        // DELETE /{sessionId}/instances/{instanceId} — Permanently remove an agent instance and delete
        // its thread. Note this is the destructive path; closing a tab is the PATCH above.
        group.MapDelete("/{sessionId}/instances/{instanceId}", async (string sessionId, string instanceId, ISessionStore sessionStore, IThreadStore threadStore, CancellationToken ct) =>
        {
            var removed = await sessionStore.RemoveInstanceAsync(sessionId, instanceId, ct);
            if (removed is null)
            {
                return AgentProblemResults.NotFound($"Instance '{instanceId}' not found in session '{sessionId}'.");
            }
            // The thread is deleted only after the store has removed the instance. When the
            // instance is not found, its thread is left alone.
            threadStore.DeleteThread(removed.ThreadId);
            return Results.NoContent();
        })
            .WithName(N("RemoveAgentInstance"))
            .WithSummary("Permanently remove an agent instance and delete its thread (see PATCH to close a tab instead)");

        // DELETE /{sessionId} — Delete a session, plus its instances' threads and its files.
        group.MapDelete("/{sessionId}", async (string sessionId, ISessionStore sessionStore, ISessionFileStore fileStore, IThreadStore threadStore, CancellationToken ct) =>
        {
            var session = await sessionStore.GetSessionAsync(sessionId, ct);
            if (session is null)
            {
                return AgentProblemResults.NotFound($"Session '{sessionId}' not found.");
            }
            // Capture the thread ids before deleting: once DeleteSessionAsync succeeds, the
            // session and its instance list can no longer be read.
            var threadIds = session.Instances.Select(i => i.ThreadId).ToList();
            // The session can vanish between the read above and this call. A false result is
            // reported as 404, and nothing else is deleted.
            if (!await sessionStore.DeleteSessionAsync(sessionId, ct))
            {
                return AgentProblemResults.NotFound($"Session '{sessionId}' not found.");
            }
            // Threads and files are removed only after the store delete succeeds, so a failed
            // delete leaves them in place.
            foreach (var threadId in threadIds)
            {
                threadStore.DeleteThread(threadId);
            }
            fileStore.DeleteSessionDirectory(sessionId);
            return Results.NoContent();
        })
            .WithName(N("DeleteAgentSession"))
            .WithSummary("Delete an agent session");
    }
}
