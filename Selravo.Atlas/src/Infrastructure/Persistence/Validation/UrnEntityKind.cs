namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Node vs Edge discriminator used by <see cref="UrnValidator"/>.
/// </summary>
public enum UrnEntityKind
{
    /// <summary>
    /// Selects whether a URN is checked as a node or as an edge.
    /// </summary>
    Node,
    Edge
}
