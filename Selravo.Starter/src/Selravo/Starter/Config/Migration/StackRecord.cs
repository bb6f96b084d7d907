namespace Selravo.Starter.Config.Migration;

/// <summary>
/// One stack of services.config: its immutable id and its display name.
/// </summary>
public sealed record StackRecord(string Id, string Name);
