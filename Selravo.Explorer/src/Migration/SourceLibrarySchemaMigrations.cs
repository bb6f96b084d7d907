using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Wraps each loaded <see cref="ISourceLibraryMigrations"/> as the shared
/// engine's <see cref="IPluginSchemaMigrations"/>. The library's
/// <see cref="ISourceLibraryMigrations.ConfigSteps"/> run against the source
/// record and its <see cref="ISourceLibraryMigrations.TrendSteps"/> against
/// each persisted trend bound to it (see <see cref="TrendsSchemaPass"/>).
/// </summary>
internal sealed class SourceLibrarySchemaMigrations : IPluginSchemaMigrations
{
    private readonly ISourceLibraryMigrations _library;

    /// <summary>
    /// Each wrapper reads the library's members on every access, so it reflects the library rather
    /// than a snapshot.
    /// </summary>
    public SourceLibrarySchemaMigrations(ISourceLibraryMigrations library) => _library = library;

    public string PluginType => _library.CurrentType;

    /// <summary>The source configuration file every library saves into.</summary>
    public string TargetConfigFile => ExplorerConfigFiles.Sources;

    /// <summary>
    /// Config versions are tracked separately from trend versions; the trend pass uses
    /// CurrentTrendVersion, not this.
    /// </summary>
    public SemVer CurrentVersion => _library.CurrentConfigVersion;

    public IReadOnlyList<IPluginSchemaStep> Steps => _library.ConfigSteps;

    public static IReadOnlyList<IPluginSchemaMigrations> For(IReadOnlyList<ISourceLibraryMigrations> libraries) =>
        libraries.Select(l => (IPluginSchemaMigrations)new SourceLibrarySchemaMigrations(l)).ToList();
}
