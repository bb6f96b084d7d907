namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One decoded value of an egress row. An absent cell (<see cref="IsPresent"/> false) was not
/// carried by the source read; a present null cell was. <see cref="Value"/> is null for both.
/// </summary>
public readonly record struct EgressCell(
    string PropertyUri,
    EgressColumnType Type,
    bool IsPresent,
    bool IsNull,
    object? Value);
