namespace Selravo.Connect;

/// <summary>
/// One record that holds an alias: its surrogate id, its alias (null when none) and its display name.
/// </summary>
public sealed record AliasHolder(string Id, string? Alias, string? Name);
