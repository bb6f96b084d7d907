namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// The declaration outcomes this Pulse's consumers have refused, held for the overview. Nothing in
/// this host records a refusal yet, so the list stays empty until a path reports one.
/// </summary>
public sealed class ComponentDeclarationStatus : IComponentDeclarationStatus
{
    /// <inheritdoc/>
    public IReadOnlyList<RefusedDeclaration> Refused { get; } = [];
}
