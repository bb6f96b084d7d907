using Selravo.Core.Configuration.Migration;
namespace Selravo.Collector.Configuration;

/// <summary>
/// The schema identity of collectors.config's plugin records: records keyed under <c>collectors</c>,
/// discriminated on their concrete type string.
/// </summary>
internal static class CollectorsConfigSchemas
{
    /// <summary>The migrated authority's file name.</summary>
    public const string ConfigFile = "collectors.config";

    /// <summary>The records-keyed container's own name.</summary>
    public const string RecordsProperty = "collectors";

    /// <summary>The concrete payload identity property.</summary>
    public const string TypeProperty = "type";

    /// <summary>The per-type schema-governed payload property.</summary>
    public const string PayloadProperty = "config";

    /// <summary>The collectors.config schema axis.</summary>
    public static readonly SchemaAxis Axis = new(
        ConfigFile,
        new[] { RecordsProperty },
        TypeProperty);

    /// <summary>Top-level properties excluded from the top-up.</summary>
    public static readonly string[] TopUpExclusions = ["version", "schemas", RecordsProperty];
}
