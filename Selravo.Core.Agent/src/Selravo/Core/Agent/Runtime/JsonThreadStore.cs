/*
 * Keeps chat threads in memory, loads them all from one-file-per-thread JSON in a "threads" folder
 * when the store is constructed, and writes a thread back only when PersistThreadAsync is called.
 * All lookups are served from the in-memory dictionary and filtered by the current user's access
 * to each thread's owner. Persist and delete share one semaphore. Delete removes a thread from the
 * dictionary before touching its file, and a persist that runs later writes nothing for it, so a
 * queued persist cannot re-create the file of a deleted thread.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// JSON file backed implementation of <see cref="IThreadStore"/>.
/// Threads are stored as individual files: <c>{dataDirectory}/threads/{threadId}.thread.json</c>.
/// All threads are loaded from disk into an in-memory cache at startup, and
/// individual <see cref="AgentThread"/> objects are written back when persisted.
/// </summary>
public class JsonThreadStore : IThreadStore
{
    private readonly ConcurrentDictionary<string, AgentThread> _cache = new();
    private readonly string _threadsDirectory;
    private readonly ILogger<JsonThreadStore> _logger;
    private readonly IAgentExecutionContext _executionContext;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// The AI library's default options are used so that ChatMessage contents serialize and
    /// deserialize in the form that library expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = AIJsonUtilities.DefaultOptions;

    public JsonThreadStore(
        AgentOptions options,
        ILogger<JsonThreadStore> logger,
        IAgentExecutionContext executionContext)
    {
        _threadsDirectory = Path.Combine(
            options.DataDirectory ?? Directory.GetCurrentDirectory(),
            "threads");
        _logger = logger;
        _executionContext = executionContext;

        Directory.CreateDirectory(_threadsDirectory);
        // Loading runs in the constructor, so files that are added to the folder later are not
        // seen by this instance.
        LoadExistingThreads();
    }

    public AgentThread GetOrCreateThread(string threadId)
    {
        AgentThread? created = null;
        // GetOrAdd may call the factory more than once under contention, but only one result is
        // stored. Capturing the factory's result lets the check below recognise whether this
        // call's thread is the one that was stored.
        var thread = _cache.GetOrAdd(threadId, id =>
        {
            var t = new AgentThread(id) { Owner = _executionContext.ActingUser };
            created = t;
            return t;
        });

        // Persist the fresh thread so its owner is on disk.
        if (ReferenceEquals(thread, created))
        {
            // The persist task is not awaited. Any failure is logged inside PersistThreadAsync and
            // never reaches this caller.
            _ = PersistThreadAsync(thread);
        }

        // The access check also applies to an existing thread, so asking for another user's thread
        // id throws instead of returning it.
        if (!AgentOwnership.CanAccess(_executionContext, thread.Owner))
        {
            throw new UnauthorizedAccessException($"Thread '{threadId}' is owned by another user.");
        }

        return thread;
    }

    public AgentThread? GetThread(string threadId) =>
        _cache.GetValueOrDefault(threadId) is { } thread &&
        AgentOwnership.CanAccess(_executionContext, thread.Owner)
            ? thread
            : null;

    public IEnumerable<AgentThread> GetAllThreads() =>
        _cache.Values
            .Where(thread => AgentOwnership.CanAccess(_executionContext, thread.Owner))
            .OrderByDescending(t => t.LastActivityAt)
            .ToList();

    public bool DeleteThread(string threadId)
    {
        if (!_cache.TryGetValue(threadId, out var thread) ||
            !AgentOwnership.CanAccess(_executionContext, thread.Owner))
        {
            return false;
        }

        // Removing the thread from the cache first makes any persist of it that is still waiting
        // for the lock skip its write.
        _cache.TryRemove(threadId, out _);

        // This is a blocking wait, unlike the async wait used by PersistThreadAsync.
        _writeLock.Wait();
        try
        {
            var filePath = GetThreadFilePath(threadId);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        finally
        {
            _writeLock.Release();
        }

        _logger.LogDebug("Deleted thread {ThreadId}", threadId);
        return true;
    }

    public virtual async Task PersistThreadAsync(AgentThread thread)
    {
        await _writeLock.WaitAsync();
        try
        {
            // Only the exact object held in the cache is written. A stale or removed instance
            // leaves the file untouched.
            if (!_cache.TryGetValue(thread.ThreadId, out var live) || !ReferenceEquals(live, thread))
            {
                return; // thread is not the cached instance (e.g. deleted while this write was queued)
            }

            var filePath = GetThreadFilePath(thread.ThreadId);
            var dto = new ThreadFileDto
            {
                ThreadId = thread.ThreadId,
                CreatedAt = thread.CreatedAt,
                LastActivityAt = thread.LastActivityAt,
                Owner = thread.Owner,
                Messages = thread.Messages
            };
            var json = JsonSerializer.Serialize(dto, JsonOptions);
            await File.WriteAllTextAsync(filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist thread {ThreadId}", thread.ThreadId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Scans the threads directory for existing thread files and loads them
    /// into the in-memory cache.
    /// </summary>
    private void LoadExistingThreads()
    {
        if (!Directory.Exists(_threadsDirectory)) return;

        foreach (var filePath in Directory.EnumerateFiles(_threadsDirectory, "*.thread.json"))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var dto = JsonSerializer.Deserialize<ThreadFileDto>(json, JsonOptions);
                if (dto is null)
                {
                    continue;
                }

                // Owner is restored from the file, and access is checked only when threads are
                // looked up, not while they are loaded.
                var thread = new AgentThread(dto.ThreadId, dto.CreatedAt, dto.LastActivityAt, dto.Messages)
                {
                    Owner = dto.Owner
                };

                // TryAdd keeps the first file read for a given ThreadId, so any later file
                // carrying the same id is ignored.
                _cache.TryAdd(dto.ThreadId, thread);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load thread from {File}", filePath);
            }
        }

        _logger.LogInformation("Loaded {Count} threads from disk", _cache.Count);
    }

    private string GetThreadFilePath(string threadId)
    {
        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_threadsDirectory));
        var filePath = Path.GetFullPath(Path.Combine(baseDirectory, $"{threadId}.thread.json"));
        // This check rejects ids that resolve outside the threads folder, such as "../x", by
        // throwing ArgumentException.
        if (!filePath.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Invalid thread id '{threadId}'.", nameof(threadId));
        }

        return filePath;
    }

    /// <summary>
    /// This is the on-disk shape of a thread: the stored fields plus the full message list,
    /// serialized with the AI library options.
    /// </summary>
    private class ThreadFileDto
    {
        public string ThreadId { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime LastActivityAt { get; set; }
        public string? Owner { get; set; }
        public List<ChatMessage> Messages { get; set; } = new();
    }
}
