namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// Read-only status of the component-declaration outcomes path — the sibling of
/// <see cref="IMessageForwarderStatus"/>. Lets other layers surface a consumer's
/// refusal to an operator without taking a dependency on a concrete type.
/// </summary>
public interface IComponentDeclarationStatus
{
	/// <summary>
	/// The declaration outcomes this Pulse's consumers have refused.
	/// </summary>
	IReadOnlyList<RefusedDeclaration> Refused { get; }
}
