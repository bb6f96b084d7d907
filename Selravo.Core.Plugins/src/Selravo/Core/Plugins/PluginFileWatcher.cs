using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Plugins;

/// <summary>
/// Watches a plugins directory for filesystem changes and triggers a
/// per-directory reload via the supplied callback. Debounces bursts of
/// change events (e.g. during a file copy that creates the lib/ folder
/// before writing the DLLs into it) so a single directory only triggers
/// one reload after the activity settles.
///
/// The watcher reports the *top-level* directory name (the immediate child
/// of pluginsRoot) as "changed".
/// </summary>
public sealed class PluginFileWatcher : IAsyncDisposable
{
    private readonly string _pluginsRoot;
    private readonly TimeSpan _debounce;
    private readonly Func<string, CancellationToken, Task> _onDirectoryChanged;
    private readonly ILogger? _log;

    private FileSystemWatcher? _watcher;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pending
        = new(StringComparer.OrdinalIgnoreCase);

    public PluginFileWatcher(
        string pluginsRoot,
        TimeSpan debounce,
        Func<string, CancellationToken, Task> onDirectoryChanged,
        ILogger? log = null)
    {
        _pluginsRoot = pluginsRoot;
        _debounce = debounce;
        _onDirectoryChanged = onDirectoryChanged;
        _log = log;
    }

    /// <summary>Begin watching. Returns false if the plugins root cannot be created.</summary>
    public bool Start()
    {
        if (!Directory.Exists(_pluginsRoot))
        {
            try
            {
                Directory.CreateDirectory(_pluginsRoot);
            }
            catch
            {
                // Any failure to create the root is reported as false, leaving no watcher running.
                return false;
            }
        }

        _watcher = new FileSystemWatcher(_pluginsRoot)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.DirectoryName
                         | NotifyFilters.Size
                         | NotifyFilters.LastWrite,
            Filter = "*.*",
            EnableRaisingEvents = true
        };

        _watcher.Created += (_, e) => Handle(e.FullPath);
        _watcher.Changed += (_, e) => Handle(e.FullPath);
        _watcher.Deleted += (_, e) => Handle(e.FullPath);
        // A rename can move files between two plugin directories, so both the old and new
        // locations are scheduled.
        _watcher.Renamed += (_, e) => { Handle(e.FullPath); Handle(e.OldFullPath); };

        return true;
    }

    private void Handle(string fullPath)
    {
        var topLevelDir = ExtractTopLevelPluginDir(fullPath);
        if (topLevelDir is null) return;

        // Cancel any in-flight debounce for this directory; the new event
        // is the latest signal, so it should win.
        var newCts = new CancellationTokenSource();
        if (_pending.TryGetValue(topLevelDir, out var existing))
        {
            try { existing.Cancel(); } catch { /* ok */ }
        }
        // The indexer overwrites unconditionally, so whichever event runs last owns the slot; a
        // cancelled source is left undisposed and simply dropped.
        _pending[topLevelDir] = newCts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounce, newCts.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // Remove our entry only if a newer one has not replaced it.
            _pending.TryRemove(new KeyValuePair<string, CancellationTokenSource>(topLevelDir, newCts));
            try
            {
                // CancellationToken.None means a reload that has started is never cut short by a
                // newer event; the newer event schedules its own reload after the delay.
                await _onDirectoryChanged(topLevelDir, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.LogError(ex,
                    "Plugin reload of directory '{Directory}' threw and was swallowed by the file watcher. " +
                    "The directory's bindings are NOT updated.",
                    topLevelDir);
            }
        });
    }

    /// <summary>
    /// Returns the immediate-child directory of pluginsRoot that
    /// fullPath lives in, or null if fullPath is at pluginsRoot itself
    /// or outside it.
    /// </summary>
    private string? ExtractTopLevelPluginDir(string fullPath)
    {
        var path = Path.TrimEndingDirectorySeparator(fullPath);
        // The prefix test is case-insensitive and has no separator check, so a sibling such as
        // "pluginsX" under the same parent also passes.
        if (!path.StartsWith(_pluginsRoot, StringComparison.OrdinalIgnoreCase)) return null;

        var relative = path[_pluginsRoot.Length..].TrimStart(Path.DirectorySeparatorChar,
                                                             Path.AltDirectorySeparatorChar);
        // An event on pluginsRoot itself trims to an empty relative path and is ignored.
        if (string.IsNullOrEmpty(relative)) return null;

        // The top-level dir = everything up to the first separator.
        var sepIdx = relative.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        // Example: root "/p", path "/p/foo/lib/a.dll" gives relative "foo/lib/a.dll" and returns
        // "foo".
        return sepIdx >= 0 ? relative[..sepIdx] : relative;
    }

    public Task StopAsync()
    {
        // Only the watcher is disposed; debounce tasks already queued still run their reload
        // callback.
        _watcher?.Dispose();
        _watcher = null;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _watcher?.Dispose();
        _watcher = null;
        return ValueTask.CompletedTask;
    }
}
