namespace Selravo.Bridge.Abstractions;

/// <summary>One column of a decoded egress batch: the property it carries and its value type.</summary>
public sealed record EgressColumn(string PropertyUri, EgressColumnType Type);
