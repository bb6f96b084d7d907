/*
 * Stores each agent session as its own indented, camelCase JSON file in a "sessions" folder under
 * the configured data directory, or under the current directory if none is set. Every read goes
 * back to disk, and a session whose owner the current execution context cannot access is treated
 * as missing. Changes to a stored session read the file, modify the object and write it back while
 * holding one shared semaphore, so that concurrent edits through this store apply one after
 * another. WriteSessionAsync does the raw write and expects the caller to hold that lock already.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// JSON file backed implementation of <see cref="ISessionStore"/>.
/// Each session persists to <c>{dataDirectory}/sessions/{sessionId}.session.json</c>.
/// </summary>
public class JsonSessionStore : ISessionStore
{
    private readonly string _sessionsDirectory;
    private readonly ILogger<JsonSessionStore> _logger;
    private readonly IAgentExecutionContext _executionContext;
    /// <summary>
    /// Guards every read-modify-write and every file write in this instance. SemaphoreSlim is not
    /// reentrant, so code that holds it must call WriteSessionAsync and not SaveSessionAsync, or it
    /// will wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Null properties are left out of the written file, so a title cleared to null disappears from
    /// the JSON rather than being stored as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public JsonSessionStore(
        AgentOptions options,
        ILogger<JsonSessionStore> logger,
        IAgentExecutionContext executionContext)
    {
        _sessionsDirectory = Path.Combine(
            options.DataDirectory ?? Directory.GetCurrentDirectory(),
            "sessions");
        _logger = logger;
        _executionContext = executionContext;

        // Creating the folder up front lets later enumerations and writes assume it exists. The
        // call does nothing if the folder is already there.
        Directory.CreateDirectory(_sessionsDirectory);
    }

    public async Task<AgentSession> CreateSessionAsync(CancellationToken ct = default)
    {
        // The "N" format is 32 hex digits with no hyphens, and the range keeps the first 12, for
        // example "3f2a9c0b17de". The session is owned by whoever is acting when it is created.
        var session = new AgentSession(Guid.NewGuid().ToString("N")[..12])
        {
            Owner = _executionContext.ActingUser
        };

        await SaveSessionAsync(session, ct);
        _logger.LogDebug("Created session {SessionId}", session.SessionId);
        return session;
    }

    public Task<AgentSession?> GetSessionAsync(string sessionId, CancellationToken ct = default) =>
        ReadSessionAsync(sessionId, ct);

    /// <summary>
    /// Returns null both when no file exists and when the current user may not access the owner.
    /// Callers therefore cannot tell a foreign session from a missing one. JSON or IO errors are
    /// not caught here, so they reach the caller.
    /// </summary>
    private async Task<AgentSession?> ReadSessionAsync(string sessionId, CancellationToken ct)
    {
        var filePath = GetSessionFilePath(sessionId);
        if (!File.Exists(filePath)) return null;

        var json = await File.ReadAllTextAsync(filePath, ct);
        var session = JsonSerializer.Deserialize<AgentSession>(json, JsonOptions);
        return session is not null && AgentOwnership.CanAccess(_executionContext, session.Owner) ? session : null;
    }

    public async Task UpdateSessionAsync(AgentSession session, CancellationToken ct = default)
    {
        // The timestamp is set before saving so that ListSessionsAsync's newest-first order
        // reflects this update. The session object is written as passed in, without re-reading the
        // file.
        session.LastActivityAt = DateTime.UtcNow;
        await SaveSessionAsync(session, ct);
        _logger.LogDebug("Updated session {SessionId}", session.SessionId);
    }

    public async Task<bool> AddInstanceAsync(
        string sessionId,
        AgentInstanceRecord instance,
        CancellationToken ct = default)
    {
        // The read and the write happen under the lock, so two concurrent adds cannot both read
        // the old list and have one overwrite the other's instance.
        await _writeLock.WaitAsync(ct);
        try
        {
            var session = await ReadSessionAsync(sessionId, ct);
            if (session is null)
            {
                return false;
            }

            // De-duplicate defensively: an instance already recorded is not added twice.
            if (session.Instances.Any(i => i.InstanceId == instance.InstanceId))
            {
                _logger.LogDebug(
                    "Instance {InstanceId} already present in session {SessionId}; add ignored",
                    instance.InstanceId,
                    sessionId);
                // A duplicate still reports success. False means only that the session is missing
                // or not accessible.
                return true;
            }

            session.Instances.Add(instance);
            session.LastActivityAt = DateTime.UtcNow;
            await WriteSessionAsync(session, ct);
            _logger.LogDebug("Added instance {InstanceId} to session {SessionId}", instance.InstanceId, sessionId);
            return true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<IReadOnlyList<AgentSession>> ListSessionsAsync(CancellationToken ct = default)
    {
        var sessions = new List<AgentSession>();

        // Only files matching the session suffix are read. Each one is parsed on every call, since
        // nothing is cached.
        foreach (var filePath in Directory.EnumerateFiles(_sessionsDirectory, "*.session.json"))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var json = await File.ReadAllTextAsync(filePath, ct);
                var session = JsonSerializer.Deserialize<AgentSession>(json, JsonOptions);
                if (session is not null && AgentOwnership.CanAccess(_executionContext, session.Owner))
                {
                    sessions.Add(session);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // One corrupt session file must not take the whole registry down.
                _logger.LogWarning(ex, "Skipping unreadable session file {FilePath}", filePath);
            }
        }

        // The list is ordered by most recent activity first. Unreadable files and sessions the
        // caller cannot access are simply absent.
        return sessions.OrderByDescending(s => s.LastActivityAt).ToList();
    }

    public async Task<bool> SetSessionTitleAsync(
        string sessionId,
        string title,
        bool onlyIfUnset = false,
        CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var session = await ReadSessionAsync(sessionId, ct);
            if (session is null)
            {
                return false;
            }

            // With onlyIfUnset, a title that is already present wins. For example, an existing
            // "Plan" stays unchanged and the call still returns true.
            if (onlyIfUnset && !string.IsNullOrWhiteSpace(session.Title))
            {
                return true; // already named — a derived write must not clobber it
            }

            // Blank or whitespace input clears the title to null, and other input is trimmed, so "
            // Plan  " becomes "Plan". If the result equals the stored title, nothing is written.
            // The activity time is not changed by a rename.
            var normalized = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            if (session.Title == normalized)
            {
                return true;
            }

            session.Title = normalized;
            await WriteSessionAsync(session, ct);
            _logger.LogDebug("Set title of session {SessionId}", sessionId);
            return true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<AgentInstanceRecord?> SetInstanceClosedAsync(
        string sessionId,
        string instanceId,
        bool closed,
        CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var session = await ReadSessionAsync(sessionId, ct);
            var instance = session?.Instances.FirstOrDefault(i => i.InstanceId == instanceId);
            if (session is null || instance is null) return null;

            // HasValue equal to the requested flag means there is nothing to do. For example,
            // closed=true with ClosedAt already set returns the instance and keeps the original
            // close time.
            if (instance.ClosedAt.HasValue == closed)
            {
                return instance; // already in the requested state — no write needed
            }

            // Closing stamps the current UTC time, and reopening clears it. Either change also
            // counts as session activity.
            instance.ClosedAt = closed ? DateTime.UtcNow : null;
            session.LastActivityAt = DateTime.UtcNow;
            await WriteSessionAsync(session, ct);
            _logger.LogDebug(
                "{Action} instance {InstanceId} in session {SessionId}",
                closed ? "Closed" : "Reopened",
                instanceId,
                sessionId);
            return instance;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<AgentInstanceRecord?> RemoveInstanceAsync(
        string sessionId,
        string instanceId,
        CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var session = await ReadSessionAsync(sessionId, ct);
            // A missing session and a missing instance both produce null. The removed record is
            // returned so the caller can still use its data.
            var instance = session?.Instances.FirstOrDefault(i => i.InstanceId == instanceId);
            if (session is null || instance is null)
            {
                return null;
            }

            session.Instances.Remove(instance);
            session.LastActivityAt = DateTime.UtcNow;
            await WriteSessionAsync(session, ct);
            _logger.LogDebug("Removed instance {InstanceId} from session {SessionId}", instanceId, sessionId);
            return instance;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<bool> DeleteSessionAsync(string sessionId, CancellationToken ct = default)
    {
        // The access check runs through GetSessionAsync, so a user who cannot see the session gets
        // false and the file stays in place.
        var session = await GetSessionAsync(sessionId, ct);
        if (session is null)
        {
            return false;
        }

        // Unlike the edit methods, the delete runs without taking _writeLock.
        File.Delete(GetSessionFilePath(sessionId));
        _logger.LogDebug("Deleted session {SessionId}", sessionId);
        return true;
    }

    private async Task SaveSessionAsync(AgentSession session, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            await WriteSessionAsync(session, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // Caller must hold _writeLock.
    private async Task WriteSessionAsync(AgentSession session, CancellationToken ct)
    {
        var filePath = GetSessionFilePath(session.SessionId);
        var json = JsonSerializer.Serialize(session, JsonOptions);
        await File.WriteAllTextAsync(filePath, json, ct);
    }

    /// <summary>
    /// The id is combined into a full path, which must stay directly under the sessions folder. An
    /// id such as "../x" resolves outside that folder and throws ArgumentException before any file
    /// is touched. Appending the separator keeps a sibling folder whose name only starts with
    /// "sessions" from passing the prefix test.
    /// </summary>
    private string GetSessionFilePath(string sessionId)
    {
        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_sessionsDirectory));
        var filePath = Path.GetFullPath(Path.Combine(baseDirectory, $"{sessionId}.session.json"));
        if (!filePath.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Invalid session id '{sessionId}'.", nameof(sessionId));
        }

        return filePath;
    }
}
