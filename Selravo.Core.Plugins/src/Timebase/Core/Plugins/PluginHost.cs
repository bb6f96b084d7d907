using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Core.Plugins;

/// <summary>
/// Generic engine that discovers, isolate-loads, exposes and (re)loads plugin modules
/// implementing <typeparamref name="TModule"/> from subdirectories of a configured plugins
/// folder. Uses <see cref="PluginLoadContext"/> to give each plugin entry assembly an isolating,
/// collectible <see cref="System.Runtime.Loader.AssemblyLoadContext"/> while sharing host
/// assemblies.
/// </summary>
/// <remarks>
/// <para>
/// At startup every plugin subdirectory is loaded; when two directories expose the same
/// plugin type name, the first one wins. A directory reload replaces the bindings for the
/// type names it exposes; a removed directory drops its bindings.
/// </para>
/// <para>
/// The module dictionary is swapped <i>before</i> the reload hook runs, so
/// <see cref="GetModules"/> always reflects the latest bindings. Displaced bindings are
/// retired as soon as the in-use predicate reports them idle; bindings still in use are
/// deferred and retired by a later sweep. Retired load contexts are tracked by a
/// <see cref="PluginUnloadWatchdog"/> until they are collected.
/// </para>
/// <para>
/// Each binding carries a <see cref="ModuleBinding{TModule}.Version"/> that increases on
/// every load, so hosts that keep derived per-instance state across reloads can detect that
/// an instance's module was replaced.
/// </para>
/// </remarks>
/// <typeparam name="TModule">The plugin module interface this host loads.</typeparam>
public sealed class PluginHost<TModule> : IAsyncDisposable
    where TModule : class, IPluginModule
{
    /// <summary>
    /// Serialises discovery, reloads and RunExclusiveAsync bodies; it is held across awaits, so it
    /// is a semaphore rather than a monitor.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Guarded by locking the dictionary itself, separately from _lock, so the Get* readers never
    /// wait behind a reload in progress.
    /// </summary>
    private readonly Dictionary<string, ModuleBinding<TModule>> _modulesByType =
        new(StringComparer.Ordinal);

    private readonly PluginHostOptions _options;
    private readonly IReadOnlyList<string> _sharedAssemblies;
    private readonly Func<ReloadedBindings<TModule>, CancellationToken, Task> _onBindingsChanged;
    private readonly Func<ModuleBinding<TModule>, bool> _isBindingInUse;
    private readonly ILogger _log;
    private readonly PluginUnloadWatchdog _watchdog;
    /// <summary>
    /// Guards only _deferredRetirement; the watchdog timer can sweep without holding _lock, so this
    /// list needs its own lock.
    /// </summary>
    private readonly object _deferredLock = new();
    private readonly List<ModuleBinding<TModule>> _deferredRetirement = new();
    /// <summary>
    /// Shared by every load; Interlocked keeps versions unique and increasing even if a load ran
    /// outside _lock.
    /// </summary>
    private long _bindingVersionCounter;
    private bool _disposed;

    /// <summary>Initializes the host with its options, shared assemblies, reload hook, in-use probe, and logger factory.</summary>
    /// <param name="options">Discovery location and unload-watchdog timing.</param>
    /// <param name="sharedAssemblies">Simple names of assemblies each plugin load context resolves from the host.</param>
    /// <param name="onBindingsChanged">Reload hook invoked after a swap (never within
    /// discovery); for state that must outlive a swap, e.g. rebuilding an external registry.
    /// It runs <i>after</i> the new map is published and before the superseded bindings are
    /// retired, under the reload lock – keep it short and non-reentrant. A throw is logged,
    /// does not undo the swap, and is rethrown once the superseded bindings are handled.</param>
    /// <param name="isBindingInUse">Predicate reporting whether a binding still has live
    /// instances; superseded bindings for which it returns true are retired once it
    /// returns false.</param>
    /// <param name="loggerFactory">Factory for the host's categorised loggers.</param>
    public PluginHost(PluginHostOptions options,
        IReadOnlyList<string> sharedAssemblies,
        Func<ReloadedBindings<TModule>, CancellationToken, Task> onBindingsChanged,
        Func<ModuleBinding<TModule>, bool> isBindingInUse,
        ILoggerFactory loggerFactory)
    {
        _options = options;
        _sharedAssemblies = sharedAssemblies;
        _onBindingsChanged = onBindingsChanged;
        _isBindingInUse = isBindingInUse;
        _log = loggerFactory.CreateLogger("Selravo.Core.Plugins.PluginHost");
        // The watchdog calls back into SweepDeferredRetirements on its timer, so deferred bindings
        // are retired even when no further reload happens.
        _watchdog = new PluginUnloadWatchdog(
            options.UnloadWatchdogInterval,
            options.UnloadDeadline,
            loggerFactory.CreateLogger("Selravo.Core.Plugins.PluginUnloadWatchdog"),
            SweepDeferredRetirements);
    }

    /// <summary>
    /// Snapshot of the currently loaded modules, keyed by their unique plugin type name.
    /// Use this when iterating modules (e.g. dispatching to or streaming from all of them).
    /// </summary>
    public IReadOnlyDictionary<string, TModule> GetModules()
    {
        // Returns a copy so callers can iterate while a reload swaps entries; later swaps are not
        // reflected in a snapshot already taken.
        lock (_modulesByType)
            return _modulesByType.ToDictionary(kv => kv.Key, kv => kv.Value.Module, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the defining assembly of the currently loaded module with the given plugin
    /// type name, or <c>null</c> when nothing claims that type.
    /// </summary>
    public Assembly? GetModuleAssembly(string typeName)
    {
        lock (_modulesByType)
            return _modulesByType.TryGetValue(typeName, out var binding)
                ? binding.Module.GetType().Assembly
                : null;
    }

    /// <summary>
    /// Snapshot of the currently loaded plugin bindings: type name, directory and
    /// binding version of each.
    /// </summary>
    public IReadOnlyList<PluginBindingStatus> GetStatuses()
    {
        lock (_modulesByType)
        {
            return _modulesByType.Values
                .Select(b => new PluginBindingStatus(b.TypeName, b.DirectoryName, b.Version))
                .ToArray();
        }
    }

    /// <summary>
    /// Snapshot of load contexts the unload watchdog is tracking that have not yet been
    /// confirmed collected.
    /// </summary>
    public IReadOnlyList<UnloadingContextStatus> GetUnloadStatuses() => _watchdog.GetStatuses();

    /// <summary>
    /// Runs one unload-watchdog sweep synchronously. The watchdog also sweeps on its own
    /// timer; this exists for hosts and tests that want deterministic progress.
    /// </summary>
    public void ForceUnloadSweep() => _watchdog.SweepNow();

    /// <summary>
    /// Attempts to retrieve the binding for a specific plugin type name.
    /// </summary>
    /// <param name="typeName">The plugin type name to look up.</param>
    /// <param name="binding">Receives the binding, or <c>null</c> when not found.</param>
    /// <returns><c>true</c> when a binding exists for <paramref name="typeName"/>.</returns>
    public bool TryGetBinding(string typeName, out ModuleBinding<TModule>? binding)
    {
        lock (_modulesByType)
            return _modulesByType.TryGetValue(typeName, out binding);
    }

    /// <summary>
    /// Runs <paramref name="body"/> while holding the host's exclusive reload lock, so no
    /// module swap can begin while it executes. Hosts use this to make "snapshot the
    /// bindings + mutate my registry" atomic with respect to <see cref="ReloadDirectoryAsync"/>.
    /// </summary>
    public async Task RunExclusiveAsync(Func<CancellationToken, Task> body, CancellationToken cancellationToken)
    {
        // Cancellation here throws before the lock is taken, so the finally that releases it is
        // never reached.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await body(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Discovers and loads every plugin subdirectory under the configured plugins location.
    /// Type names that are already bound keep their existing binding.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DiscoverModulesUnderLock();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reloads a specific plugin subdirectory under the configured plugins location.
    /// When the directory no longer exists its bindings are removed. Otherwise the directory
    /// is loaded again and its modules replace the bindings for the same type names; when it
    /// yields no modules the previous bindings stay and the hook is skipped. Displaced load
    /// contexts are retired once nothing uses them.
    /// </summary>
    public async Task ReloadDirectoryAsync(string directoryName, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = ResolvePluginPath(directoryName);
            // A missing folder means removal, not a failed load; its bindings are dropped rather
            // than kept.
            if (!Directory.Exists(path))
            {
                // Directory removed: drop its bindings, fire the hook if anything changed.
                await RemoveDirectoryUnderLockAsync(directoryName, cancellationToken).ConfigureAwait(false);
                return;
            }

            var bindings = TryLoadDirectory(path, directoryName);
            // Zero modules keeps the old bindings, so a half-written build folder seen mid-copy
            // does not wipe a working plugin.
            if (bindings.Count == 0)
            {
                _log.LogWarning("Plugin directory {Directory} loaded zero modules; leaving previous bindings intact.",
                    directoryName);
                return;
            }

            // Swap atomically with respect to readers: displace every superseded binding
            // for the same TypeName with the new one. Hosts that treat module dictionaries
            // as immutable snapshots will never observe a half-built world.
            var displaced = new List<ModuleBinding<TModule>>();
            lock (_modulesByType)
            {
                foreach (var binding in bindings)
                {
                    // The reference check keeps a binding from being retired if the same object
                    // were ever bound again.
                    if (_modulesByType.TryGetValue(binding.TypeName, out var existing) && !ReferenceEquals(existing, binding))
                        displaced.Add(existing);
                    // Type names that the old load exposed but the new one does not are left bound
                    // to the old binding and are not retired here.
                    _modulesByType[binding.TypeName] = binding;
                }
            }

            foreach (var binding in bindings)
                _log.LogInformation("Reloaded plugin module {Type} from {Directory} (binding v{Version}).",
                    binding.TypeName, binding.DirectoryName, binding.Version);

            // Hook exceptions must not skip retirement: capture the failure, handle the
            // displaced contexts, then rethrow.
            ExceptionDispatchInfo? hookFailure = null;
            try
            {
                // The hook receives a snapshot of the whole map after the swap, not only the
                // bindings this directory changed.
                await _onBindingsChanged(new ReloadedBindings<TModule>(Snapshot()), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                hookFailure = ExceptionDispatchInfo.Capture(ex);
                _log.LogError(ex, "The host's reload hook threw for directory '{Directory}'. " +
                                 "Its instances may still be running on the previous bindings; retiring the displaced load contexts anyway so they are not leaked.",
                    directoryName);
            }

            // Only bindings that were displaced are retired; new bindings stay live even when the
            // hook failed.
            foreach (var binding in displaced)
            {
                // In-use bindings go to the deferred list so their contexts are not unloaded under
                // a running job; the watchdog sweep retires them later.
                if (IsLoadContextInUse(binding, displaced))
                {
                    lock (_deferredLock) _deferredRetirement.Add(binding);
                    _log.LogDebug(
                        "Displaced plugin binding {Type} v{Version} is still in use; deferring its retirement until nothing references it.",
                        binding.TypeName, binding.Version);
                }
                else RetireBindingUnderLock(binding);
            }
            // Retire already-deferred bindings that just became idle, so a long-lived host
            // tracks roughly "bindings with live references" rather than "all ever-displaced".
            SweepDeferredRetirements();
            // Rethrown last, with its original stack, so retirement and the sweep above always run
            // first.
            hookFailure?.Throw();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task RemoveDirectoryUnderLockAsync(string directoryName, CancellationToken cancellationToken)
    {
        ModuleBinding<TModule>[] removed;
        lock (_modulesByType)
        {
            // Matched case-insensitively, so "Foo" and "foo" name the same directory, as on a
            // case-insensitive filesystem.
            removed = _modulesByType.Values.Where(b => string.Equals(b.DirectoryName, directoryName, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var binding in removed)
                _modulesByType.Remove(binding.TypeName);
        }

        // The hook is skipped when nothing was bound to the directory. If it throws, the
        // retirement loop below does not run.
        if (removed.Length > 0)
            await _onBindingsChanged(new ReloadedBindings<TModule>(Snapshot()), cancellationToken).ConfigureAwait(false);

        // Retire only bindings nothing still references (a removed plugin's instances may
        // still be draining).
        foreach (var binding in removed)
        {
            // In-use bindings go to the deferred list; the watchdog sweep retires them later.
            if (IsLoadContextInUse(binding, removed))
            {
                lock (_deferredLock) _deferredRetirement.Add(binding);
            }
            else RetireBindingUnderLock(binding);
        }
    }

    /// <summary>
    /// Loads every plugin subdirectory of the plugins root. When a type name is already
    /// bound, the existing binding is kept and the new one's load context is unloaded.
    /// </summary>
    private void DiscoverModulesUnderLock()
    {
        var root = ResolvePluginsRoot();
        if (!Directory.Exists(root))
        {
            _log.LogWarning("Plugins root {Root} does not exist. No plugins will be loaded.", root);
            return;
        }

        // Listing order is not specified by the platform, which decides first-wins between
        // duplicate type names.
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            // A failure in one directory is logged and the rest are still loaded.
            try
            {
                foreach (var binding in TryLoadDirectory(dir, name))
                {
                    // First wins: letting two directories supply modules for the same TypeName
                    // would silently swap behaviour on directory-listing order, which is platform
                    // dependent. Hot-reload uses atomic-replace; startup uses first-wins.
                    ModuleBinding<TModule>? existing;
                    lock (_modulesByType)
                    {
                        if (!_modulesByType.TryGetValue(binding.TypeName, out existing))
                            _modulesByType[binding.TypeName] = binding;
                    }

                    if (existing is not null)
                    {
                        _log.LogWarning(
                            "Plugin TypeName {Type} is exposed by both {ExistingDir} and {NewDir}; keeping the first.",
                            binding.TypeName, existing.DirectoryName, binding.DirectoryName);
                        // Duplicate loads are unloaded directly without watchdog tracking. That
                        // context can also hold other modules from the same assembly that did win;
                        // those stay bound.
                        binding.LoadContext?.Unload();
                    }
                    else
                    {
                        _log.LogInformation(
                            "Loaded plugin module {Type} from {Directory} (binding v{Version}).",
                            binding.TypeName, binding.DirectoryName, binding.Version);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to load plugin directory {Directory}.", name);
            }
        }
    }

    private List<ModuleBinding<TModule>> TryLoadDirectory(string fullPath, string directoryName)
    {
        var candidates = EnumerateEntryAssemblyCandidates(fullPath);
        if (candidates.Count == 0)
        {
            _log.LogWarning(
                "Plugin directory {Directory} has no resolvable entry assembly. Expected at least one root .dll with an accompanying .deps.json, or a single .dll.",
                directoryName);
            return new List<ModuleBinding<TModule>>();
        }

        var bindings = new List<ModuleBinding<TModule>>();
        foreach (var assemblyPath in candidates)
        {
            // Stamp a monotonic version onto every binding so hosts that keep derived
            // per-instance state across a reload can detect that an instance's module
            // was replaced.
            var version = Interlocked.Increment(ref _bindingVersionCounter);
            // The version suffix gives each load a distinct context name, for example
            // "Foo/Foo.Plugin#v7".
            var contextName = $"{directoryName}/{Path.GetFileNameWithoutExtension(assemblyPath)}#v{version}";
            var loadContext = new PluginLoadContext(contextName, assemblyPath, _sharedAssemblies);
            Assembly assembly;
            List<Type> moduleTypes;
            try
            {
                assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
            }
            catch (Exception ex)
            {
                _log.LogWarning(
                    ex,
                    "Failed to load candidate assembly {Assembly} in plugin directory {Directory}; skipping it.",
                    Path.GetFileName(assemblyPath), directoryName);
                loadContext.Unload();
                continue;
            }

            moduleTypes = FindModuleTypes(assembly, directoryName);
            if (moduleTypes.Count == 0)
            {
                // Nothing in here - unload the unused context and move on.
                loadContext.Unload();
                continue;
            }

            foreach (var moduleType in moduleTypes)
            {
                try
                {
                    // Needs a public parameterless constructor; a type without one throws here and
                    // only that type is skipped.
                    var module = (TModule)Activator.CreateInstance(moduleType)!;
                    // All modules from one assembly share this context, so unloading it affects
                    // every one of them.
                    bindings.Add(new ModuleBinding<TModule>(directoryName, assemblyPath, loadContext, module, version));
                }
                catch (Exception ex)
                {
                    _log.LogError(ex,
                        "Failed to instantiate plugin module type {Type} from {Assembly} in {Directory}.",
                        moduleType.FullName, Path.GetFileName(assemblyPath), directoryName);
                }
            }

            // Don't let an empty context linger when no modules came out of this assembly.
            if (!bindings.Any(b => ReferenceEquals(b.LoadContext, loadContext)))
                loadContext.Unload();
        }

        if (bindings.Count == 0)
        {
            _log.LogWarning(
                "Plugin directory {Directory} has {Count} candidate assembly(ies) but none export a {Module}.",
                directoryName, candidates.Count, typeof(TModule).Name);
        }

        return bindings;
    }

    /// <summary>
    /// Enumerates candidate entry assemblies for a directory: every root <c>.dll</c> that has
    /// an accompanying <c>.deps.json</c> file (dotnet's standard output shape), ordered by
    /// path. When none has one but exactly one root <c>.dll</c> is present, that <c>.dll</c>
    /// is treated as the entry assembly.
    /// </summary>
    private static IReadOnlyList<string> EnumerateEntryAssemblyCandidates(string directory)
    {
        var rootDlls = Directory.GetFiles(directory, "*.dll", SearchOption.TopDirectoryOnly);
        var withDeps = rootDlls
            .Where(d => File.Exists(Path.ChangeExtension(d, ".deps.json")))
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (withDeps.Length > 0)
            return withDeps;

        // The single-.dll fallback only applies when no .dll in the folder has a .deps.json.
        if (rootDlls.Length == 1)
            return rootDlls;

        return Array.Empty<string>();
    }

    private List<Type> FindModuleTypes(Assembly assembly, string directoryName)
    {
        Type[] types;
        try
        {
            // GetExportedTypes returns only public types, so internal module implementations are
            // never found.
            types = assembly.GetExportedTypes();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not enumerate exported types of {Assembly} in {Directory}; treating as non-plugin.",
                assembly.GetName().Name, directoryName);
            return new List<Type>();
        }

        var matches = new List<Type>();
        foreach (var type in types)
        {
            if (type.IsAbstract) continue;
            if (type.IsInterface) continue;
            // A type whose interface came from a plugin-local copy of the contract assembly fails
            // this check, because its type identity differs from the host's.
            if (!typeof(TModule).IsAssignableFrom(type)) continue;
            matches.Add(type);
        }

        return matches;
    }

    private string ResolvePluginsRoot()
    {
        if (Path.IsPathRooted(_options.PluginsPath))
            return _options.PluginsPath;

        // A relative path is resolved against the application base directory, not the current
        // working directory.
        var baseDir = AppContext.BaseDirectory;
        return Path.Combine(baseDir, _options.PluginsPath);
    }

    private string ResolvePluginPath(string directoryName) =>
        Path.Combine(ResolvePluginsRoot(), directoryName);

    /// <summary>
    /// Retires superseded bindings that were held back because they were still in use,
    /// once the in-use check says they are no longer referenced. Runs after every
    /// reload, whether or not the reload hook threw, and on each watchdog sweep.
    /// </summary>
    internal void SweepDeferredRetirements()
    {
        ModuleBinding<TModule>[] pending;
        lock (_deferredLock)
        {
            if (_deferredRetirement.Count == 0) return;
            pending = _deferredRetirement.ToArray();
        }

        // The probe runs outside _deferredLock, so a callback that takes other locks cannot
        // deadlock against adds to the list.
        var ready = pending.Where(b => !IsLoadContextInUse(b, pending)).ToList();
        if (ready.Count == 0) return;
        // Re-checked under the lock. Remove succeeds only once, so a binding reached by two
        // overlapping sweeps is retired only once.
        lock (_deferredLock) ready = ready.Where(_deferredRetirement.Remove).ToList();
        if (ready.Count == 0) return;

        foreach (var binding in ready)
        {
            _log.LogInformation(
                "Plugin binding {Type} v{Version} is no longer in use; retiring its load context.",
                binding.TypeName, binding.Version);
            RetireBindingUnderLock(binding);
        }
    }

    private bool IsLoadContextInUse(ModuleBinding<TModule> binding, IEnumerable<ModuleBinding<TModule>> others)
    {
        if (_isBindingInUse(binding)) return true;
        if (binding.LoadContext is null) return false;
        List<ModuleBinding<TModule>> siblings;
        lock (_modulesByType) siblings = _modulesByType.Values.ToList();
        lock (_deferredLock) siblings.AddRange(_deferredRetirement);
        siblings.AddRange(others);
        return siblings.Any(b => !ReferenceEquals(b, binding)
                                 && ReferenceEquals(b.LoadContext, binding.LoadContext)
                                 && _isBindingInUse(b));
    }

    private void RetireBindingUnderLock(ModuleBinding<TModule> binding)
    {
        // A binding with no context has nothing to unload or watch.
        if (binding.LoadContext is null) return;
        try
        {
            binding.LoadContext.Unload();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Unload() threw for plugin {Type} v{Version}.", binding.TypeName, binding.Version);
        }

        // Tracked even after Unload threw, so a context that is never collected is still reported
        // at the deadline.
        _watchdog.Track(binding.LoadContext, binding.TypeName, binding.Version);
    }

    private IReadOnlyList<ModuleBinding<TModule>> Snapshot()
    {
        lock (_modulesByType)
            return _modulesByType.Values.ToList();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // This check is not atomic; concurrent DisposeAsync calls can both pass it.
        if (_disposed) return;
        _disposed = true;

        ModuleBinding<TModule>[] remaining;
        lock (_modulesByType)
        {
            // Snapshot + clear under the same lock so a concurrent ReloadDirectoryAsync's
            // next step sees an empty map rather than partial modules.
            remaining = _modulesByType.Values.ToArray();
            _modulesByType.Clear();
        }

        // Bindings are retired whether or not they are in use, and deferred bindings are not
        // retired here.
        foreach (var binding in remaining)
            RetireBindingUnderLock(binding);

        await _watchdog.DisposeAsync().ConfigureAwait(false);
        // Disposed last; a reload already waiting on the semaphore will fault instead of
        // proceeding.
        _lock.Dispose();
    }
}
