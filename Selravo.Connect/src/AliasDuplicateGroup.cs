namespace Selravo.Connect;

/// <summary>
/// An alias that two or more records hold, with the records that hold it.
/// </summary>
public sealed record AliasDuplicateGroup(string Alias, IReadOnlyList<AliasHolder> Holders);
