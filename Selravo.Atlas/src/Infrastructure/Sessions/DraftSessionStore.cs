using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Disk-backed draft-session persistence. The sidecar is one small JSON array beside the branch
/// storage, because a draft session must survive a process restart for the same reason a draft
/// edit does — that is the whole point of authoring against a branch rather than an ephemeral
/// shadow world.
/// </summary>
public sealed class DraftSessionStore : IDraftSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;
    private readonly ILogger<DraftSessionStore> _logger;
    private readonly object _gate = new();

    /// <summary>
    /// A blank or whitespace DataDirectory falls back to the process working directory, so the
    /// sidecar's location depends on where the host was started.
    /// </summary>
    public DraftSessionStore(IOptions<DraftSessionOptions> options, ILogger<DraftSessionStore> logger)
    {
        var directory = options.Value.DataDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Directory.GetCurrentDirectory();
        }

        // CreateDirectory is a no-op when the directory exists; creating it here lets the first
        // write succeed without a separate setup step.
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "draft-sessions.json");
        _logger = logger;
    }

    /// <inheritdoc />
    public DraftSessionIndex LoadAll()
    {
        lock (_gate)
        {
            return LoadAllUnlocked();
        }
    }

    /// <inheritdoc />
    public void Upsert(DraftSession session)
    {
        lock (_gate)
        {
            // Load, modify and write all happen under one lock so two concurrent upserts cannot
            // each read the old list and lose the other's record.
            var index = LoadAllUnlocked();
            var sessions = index.Sessions.ToList();

            if (!index.IsHealthy)
            {
                // The sidecar could not be read, so `sessions` is empty — but the file itself is
                // still on disk, holding every session this one failure cost us to enumerate.
                // Preserve it rather than letting the write below silently replace it: recovery is
                // a human's decision, not this method's. A file that cannot be moved aside is not
                // written over.
                if (!QuarantineUnlocked())
                {
                    return;
                }

                // The list is already empty after a failed load; clearing keeps the write below
                // from reviving anything whatever the load reported.
                sessions.Clear();
            }

            // Removing before adding keeps at most one record per (identity, branch) pair, so
            // repeated upserts replace rather than duplicate.
            sessions.RemoveAll(record => record.Matches(session.IdentityId, session.TargetBranch));
            sessions.Add(session);
            WriteAllUnlocked(sessions);
        }
    }

    /// <inheritdoc />
    public bool Remove(string identityId, string targetBranch)
    {
        lock (_gate)
        {
            var index = LoadAllUnlocked();
            if (!index.IsHealthy)
            {
                // Same reasoning as Upsert: never rewrite an index we failed to read.
                return false;
            }

            var sessions = index.Sessions.ToList();
            // Matching can remove more than one record if duplicates were written by hand; the
            // return value only says whether any were removed.
            var removed = sessions.RemoveAll(record => record.Matches(identityId, targetBranch));
            // Nothing matched, so the file is left untouched rather than rewritten with identical
            // content.
            if (removed == 0)
            {
                return false;
            }

            WriteAllUnlocked(sessions);
            return true;
        }
    }

    private DraftSessionIndex LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new DraftSessionIndex(Array.Empty<DraftSession>(), IsHealthy: true);
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var records = JsonSerializer.Deserialize<List<DraftSession>>(json, JsonOptions);
            // A file holding the JSON literal null deserializes to null and is treated as a
            // readable, empty index.
            return new DraftSessionIndex(records ?? [], IsHealthy: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Draft-session index {File} is malformed; sessions cannot be enumerated until it is rewritten. Orphan reclamation will stand down.", _filePath);
            return new DraftSessionIndex(Array.Empty<DraftSession>(), IsHealthy: false);
        }
    }

    private void WriteAllUnlocked(List<DraftSession> records)
    {
        var json = JsonSerializer.Serialize(records, JsonOptions);
        // A unique temp name means a crashed earlier write cannot collide with this one; the
        // rename then replaces the sidecar in one step, so readers never see a half-written file.
        var tempPath = $"{_filePath}.tmp-{Guid.NewGuid():N}";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Moves an unreadable index sidecar aside so a subsequent write cannot clobber it.
    /// </summary>
    /// <remarks>
    /// Without this, the first <see cref="Upsert"/> after a parse failure would serialize its
    /// caller's view — empty, because that is all the failed load could report — over the file,
    /// and every recorded session would become unrecoverable without anyone having asked for
    /// that to happen. The quarantined copy keeps the bytes a human can still inspect.
    /// </remarks>
    private bool QuarantineUnlocked()
    {
        // The random suffix gives each quarantine its own file, so a second corruption never
        // overwrites the first set-aside copy.
        var aside = $"{_filePath}.corrupt-{Guid.NewGuid():N}";
        try
        {
            File.Move(_filePath, aside, overwrite: true);
            _logger.LogWarning("Moved malformed draft-session index aside to {Path}; starting a fresh index.", aside);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not quarantine malformed draft-session index {File}", _filePath);
            return false;
        }
    }
}
