namespace Selravo.Pulse.App;

/// <summary>
/// Defines the direction of a relationship between two instances.
/// </summary>
public static class RelationshipDirections
{
	/// <summary>
	/// Represents a relationship where the specified instance is the source of the relationship.
	/// </summary>
	public const string Source = "source";
	/// <summary>
	/// Represents a relationship where the specified instance is the target of the relationship.
	/// </summary>
	public const string Target = "target";
}
