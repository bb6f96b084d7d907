namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Node kind in the schema tree.
/// </summary>
public enum SchemaNodeKind
{
    /// <summary>
    /// Reordering changes the numeric value of each node kind.
    /// </summary>
    Scalar,
    Compound,
    Composite,
    Endpoint
}
