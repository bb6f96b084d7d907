using System.Collections.Concurrent;

namespace Selravo.Core.Plugins;

/// <summary>
/// Thread-safe registry of running plugin instances keyed by id, with a separate
/// retained-detached set for instances whose module was swapped out or removed while
/// they were still running.
/// </summary>
/// <typeparam name="TInstance">The running-job object type.</typeparam>
/// <remarks>
/// When a module swap replaces an instance or removes its feature, the host calls
/// <see cref="Retain"/> (module gone but the instance is still running) or
/// <see cref="Set"/> (new instance replaces it). Both sets take part in
/// <see cref="IsModuleInUse"/>.
/// </remarks>
public sealed class PluginInstanceRegistry<TInstance>
    where TInstance : class
{
    private readonly Func<TInstance, object?> _getModule;
    private readonly ConcurrentDictionary<string, TInstance> _running;
    private readonly ConcurrentDictionary<string, TInstance> _retained;

    /// <param name="moduleSelector">How an instance identifies the plugin module that owns it;
    /// <see cref="IsModuleInUse"/> compares against it by reference.</param>
    public PluginInstanceRegistry(Func<TInstance, object?> moduleSelector)
    {
        // Both maps use ordinal keys, so ids that differ only in case are separate jobs.
        _getModule = moduleSelector;
        _running = new ConcurrentDictionary<string, TInstance>(StringComparer.Ordinal);
        _retained = new ConcurrentDictionary<string, TInstance>(StringComparer.Ordinal);
    }

    /// <summary>Resolves the active instance for a job id, or <c>null</c> when there is none.</summary>
    public TInstance? Resolve(string id) =>
        _running.TryGetValue(id, out var inst) ? inst : null;

    /// <summary>
    /// Resolves an instance for lifecycle signals that must survive a plugin unload:
    /// active instance first, then the retained-detached one.
    /// </summary>
    public TInstance? ResolveRetained(string id) =>
        Resolve(id) ?? (_retained.TryGetValue(id, out var detached) ? detached : null);

    /// <summary>Adds or replaces the running instance for a job id, clearing any retained-detached entry for it.</summary>
    public void Set(string id, TInstance instance)
    {
        // The retained entry is removed before the running slot is set, so while both steps run
        // the id is briefly in neither map and is never in both.
        _retained.TryRemove(id, out _);
        _running[id] = instance;
    }

    /// <summary>
    /// Moves the running instance for a job id into the retained-detached state.
    /// </summary>
    /// <remarks>
    /// Returns <c>false</c> — and leaves the registry as it was — when the job already
    /// finished (the running entry is gone) or the id now maps to a different instance
    /// (a concurrent <see cref="Set"/> or removal raced ahead).
    /// </remarks>
    public bool Retain(string id, TInstance instance)
    {
        // Removing first means this id is briefly absent from both maps; a concurrent Resolve in
        // that gap returns null.
        if (!_running.TryRemove(id, out var current))
            return false;

        if (!ReferenceEquals(current, instance))
        {
            // A concurrent Set/Remove raced ahead of this discard; restore what was there
            // unless a newer instance has since taken the slot, and drop the stale instance
            // we were asked to retain.
            _running.TryAdd(id, current);
            return false;
        }

        _retained[id] = current;
        return true;
    }

    /// <summary>Removes and returns the instance for a job id (active or retained-detached), or <c>null</c> when unknown.</summary>
    public TInstance? Remove(string id)
    {
        _retained.TryRemove(id, out var detached);
        // Running wins: when an id is in both maps, the retained instance is dropped and the
        // running one is returned.
        if (!_running.TryRemove(id, out var instance))
            return detached;
        return instance;
    }

    /// <summary>Active instances only.</summary>
    public IReadOnlyList<TInstance> Snapshot() => _running.Values.ToArray();

    /// <summary>
    /// Active and retained-detached instances: everything still running, and
    /// the set a host's in-use probe must consider.
    /// </summary>
    public IReadOnlyList<TInstance> All() => [.. _running.Values, .. _retained.Values];

    /// <summary>
    /// Reports whether any active or retained-detached instance belongs to <paramref name="module"/>.
    /// </summary>
    public bool IsModuleInUse(object module) =>
        _running.Values.Concat(_retained.Values).Any(i => _getModule(i) == module);
}
