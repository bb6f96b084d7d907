using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration;

namespace Selravo.Bridge.Api;

/// <summary>
/// Reads and writes the host configuration file (<c>settings.config</c>): identity,
/// connections, and runtime switches the console may edit (Bridge.md 2.10, 2.10.14.4). The
/// write path is the shared atomic, single-writer path; the effective values here are the
/// startup snapshot's files, and the writer never touches <c>plugins/</c> (the manager's
/// watcher owns that tree). Mutations through this writer need a host restart to take
/// effect; nothing here reloads.
/// </summary>
public sealed class HostSettingsWriter
{
    /// <summary>
    /// Property names stay case-sensitive, so "BridgeId" and "bridgeId" read as two distinct keys.
    /// </summary>
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = false };

    private readonly string _settingsPath;
    private readonly ILogger<HostSettingsWriter> _log;
    /// <summary>
    /// A count of one makes the semaphore a mutex, and unlike lock it can be held across the
    /// awaited wait.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Creates the writer over the host configuration file's resolved path; writes take the
    /// write lock, so every mutation from any caller serializes (Bridge.md 2.10.14.6).
    /// </summary>
    public HostSettingsWriter(string settingsPath, ILogger<HostSettingsWriter> log)
    {
        _settingsPath = settingsPath;
        _log = log;
    }

    /// <summary>The host configuration file's resolved path.</summary>
    public string ResolvePath() => _settingsPath;

    /// <summary>The effective settings file as a mutable JSON object; a missing or unparseable file reads as an empty object so the console gets a clean baseline.</summary>
    public JsonObject ReadEffective() => ReadFileOrNull(_settingsPath) ?? new JsonObject();

    /// <summary>
    /// Writes the full configuration through the shared atomic, single-writer path: a crash mid-write never corrupts the file (the
    /// previous content stands until the new file is complete), and a contended write -
    /// another writer holding the file past the per-attempt timeout - is logged and
    /// retried rather than losing the write silently.
    /// </summary>
    public async Task WriteAsync(JsonObject root, CancellationToken ct)
    {
        var path = ResolvePath();
        // Cancellation can only end the wait; once the lock is taken the write itself is not
        // cancellable.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A path with no directory part makes GetDirectoryName return null or empty, and
            // CreateDirectory then throws.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            ConfigFileWriter.WriteAtomic(
                path,
                root.ToJsonString(ConfigurationJson.WriteOptions),
                onContention: ex => _log.LogWarning(ex, "settings.config write contended; retrying."));
            // Logged only after WriteAtomic returns, so the message never claims a write that
            // threw.
            _log.LogInformation("settings.config updated; a host restart is required to apply the changes.");
        }
        finally
        {
            // Released in finally so a failed write never leaves every later writer blocked.
            _writeLock.Release();
        }
    }

    private JsonObject? ReadFileOrNull(string path)
    {
        // A missing file reads as null here and as an empty object in ReadEffective, never as an
        // error.
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path), NodeOptions, ConfigurationJson.ReadOptions) as JsonObject;
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "settings file '{Path}' is not valid JSON; ignoring it.", path);
            return null;
        }
    }
}
