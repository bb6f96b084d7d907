namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Kind of an emitted frame: <see cref="Snapshot"/> refreshes the consumer's model,
/// <see cref="Update"/> merges into it.
/// </summary>
public enum EmitKind
{
    /// <summary>
    /// Snapshot is 0, so a default frame kind replaces rather than merges.
    /// </summary>
    Snapshot,
    Update,
}
