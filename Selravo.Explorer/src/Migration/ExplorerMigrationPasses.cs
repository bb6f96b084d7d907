using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Explorer's configuration-migration passes, sequenced into one pipeline per
/// file. They run in their declared sequence:
/// <list type="bullet">
///   <item><description>type-normalize — rewrite a plugin's retired type names to its current discriminator</description></item>
///   <item><description>auth-mode — rewrite legacy auth blocks of the Atlas and Historian source records</description></item>
///   <item><description>plugin-schema — apply a library's declared config steps to bring a source record to its current schema</description></item>
///   <item><description>trends-schema — upgrade persisted trend bindings per the bound source library's declared trend steps</description></item>
/// </list>
/// With zero connector plugins there are no libraries, so the type, schema and
/// trend passes have nothing to apply.
/// </summary>
internal static class ExplorerMigrationPasses
{
    // Source types whose records may carry a legacy auth block.
    internal const string AtlasSourceType = "Selravo.Explorer.Source.Atlas";
    internal const string HistorianSourceType = "Selravo.Explorer.Source.Historian";

    /// <summary>
    /// The passes for a configuration file, in their declared execution order,
    /// for the <see cref="MigrationEngineRegistration"/> registration.
    /// </summary>
    public static IReadOnlyList<IMigrationPass> After(string configFile,
        IReadOnlyList<ISourceLibraryMigrations> libraries)
    {
        // The order is deliberate: types are normalized first so that the auth and schema passes,
        // which match on the current discriminator, also see records saved under a retired name.
        return [
            new TypeNormalizePass("sources", SourceLibraryTypeHistory.For(libraries), "type"),
            new LegacyAuthModePass(configFile,
                LegacyAuthModePass.RecordAuthBlocks("sources",
                    AtlasSourceType, HistorianSourceType), true, null),
            new PluginSchemaPass(configFile, "sources",
                SourceLibrarySchemaMigrations.For(libraries), "type", null),
            new TrendsSchemaPass(libraries),
        ];
    }
}
