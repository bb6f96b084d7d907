using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// Copy-on-write snapshot of loaded <see cref="ISourcePluginModule"/> instances keyed by
/// <see cref="IPluginModule.TypeName"/> (case-insensitive). The snapshot is rebuilt as a
/// whole; readers do an O(1) dictionary lookup.
/// </summary>
public sealed class SourceModuleRegistry
{
    private volatile IReadOnlyDictionary<string, ISourcePluginModule> _snapshot
        = ImmutableDictionary<string, ISourcePluginModule>.Empty;

    /// <summary>
    /// Looks up the module that handles the given source-type token. Returns false when the
    /// type is unknown.
    /// </summary>
    public bool TryGet(string typeName, out ISourcePluginModule module)
        => _snapshot.TryGetValue(typeName, out module!);

    /// <summary>
    /// Atomically replaces the snapshot with a new view of the supplied modules.
    /// </summary>
    public void Rebuild(IEnumerable<ISourcePluginModule> modules)
    {
        var builder = ImmutableDictionary.CreateBuilder<string, ISourcePluginModule>(StringComparer.OrdinalIgnoreCase);
        foreach (ISourcePluginModule module in modules)
        {
            // Indexer assignment means a later module with the same TypeName silently wins;
            // Validate is what rejects duplicates beforehand.
            builder[module.TypeName] = module;
        }

        // A single reference swap on a volatile field: readers see either the old snapshot or the
        // new one, never a partly built one.
        _snapshot = builder.ToImmutable();
    }
}
