namespace Selravo.Core.UI.Contracts;

/// <summary>
/// Marks a type that crosses the wire to the UI (HTTP body or hub message), so its shape is part of
/// the UI contract.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface, Inherited = false)]
public sealed class WireContractAttribute : Attribute;
