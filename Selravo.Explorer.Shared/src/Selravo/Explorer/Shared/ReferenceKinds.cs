namespace Selravo.Explorer.Shared;

/// <summary>Whether a visual/model snapshot pins an entity to a specific
/// version (<see cref="Static"/>) or re-resolves it to the current version
/// (<see cref="Dynamic"/>).</summary>
public static class ReferenceKinds
{
    /// <summary>
    /// Wire values are lowercase strings; changing them breaks stored snapshots that already hold
    /// them.
    /// </summary>
    public const string Static = "static";
    public const string Dynamic = "dynamic";
}
