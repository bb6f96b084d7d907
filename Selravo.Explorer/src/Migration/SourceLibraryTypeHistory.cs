using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Wraps each loaded <see cref="ISourceLibraryMigrations"/> as the shared
/// engine's type-history. The type-normalize pass consumes it to retype
/// <c>sources.config</c> records that still carry a retired type name.
/// </summary>
internal sealed class SourceLibraryTypeHistory : IPluginTypeHistory
{
    private readonly ISourceLibraryMigrations _library;

    public SourceLibraryTypeHistory(ISourceLibraryMigrations library)
    {
        _library = library;
        // Legacy names are copied once here; changes the library makes to its list afterward do
        // not show up in the history.
        LegacyTypes = _library.LegacyTypes.Select(l => new LegacyPluginType(l.Version, l.Name)).ToList();
    }

    public string PluginType => _library.CurrentType;

    public IReadOnlyList<LegacyPluginType> LegacyTypes { get; }

    public static IReadOnlyList<IPluginTypeHistory> For(IReadOnlyList<ISourceLibraryMigrations> libraries) =>
        libraries.Select(l => (IPluginTypeHistory)new SourceLibraryTypeHistory(l)).ToList();
}
