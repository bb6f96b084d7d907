using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Central file-name and key-name knowledge for the configuration-migration
/// pipeline.
///
/// Every other piece of migration code MUST use the constants here rather than
/// repeating the loose strings, so a future file or root-key rename is a
/// one-place change. <see cref="SchemaAxis"/>
/// instances are protected schema identifiers, not display names.
/// </summary>
internal static class ExplorerConfigFiles
{
    // File names the Explorer runtime loads.
    public const string Sources = "sources.config";
    /// <summary>
    /// Each file name is a key into the migration runners; the runner set is looked up by the same
    /// literal, so a rename must change both places.
    /// </summary>
    public const string Trends = "trends.config";
    public const string Folders = "folders.config";

    // Root keys of each document's record collection.
    public const string SourceRecords = "sources";
    /// <summary>
    /// The pass factory repeats the "sources" and "type" literals instead of these constants, so a
    /// rename must be made there too.
    /// </summary>
    public const string FolderRecords = "folders";
    public const string TrendRecords = "trends";

    // Every source record carries its discriminator under "type". The shared
    // migration passes take the key as a parameter so they stay reusable, but
    // the Explorer layer states the literal once here.
    public const string TypeProperty = "type";

    // The schema axis plugin versions are protected under: the source records
    // of sources.config, discriminated by <see cref="TypeProperty"/>.
    public static readonly SchemaAxis SourcesSchemaAxis =
        new(Sources, new[] { SourceRecords }, TypeProperty);
}
