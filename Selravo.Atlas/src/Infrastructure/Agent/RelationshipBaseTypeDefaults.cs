namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Default base type for relationships.
/// </summary>
internal static class RelationshipBaseTypeDefaults
{
    /// <summary>
    /// Relationship base type used when none is given.
    /// </summary>
    public const string Relates = "relates";
}
