namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// Read-only message forwarder status.
/// </summary>
public interface IMessageForwarderStatus
{
	/// <summary>
	/// When the forwarder last forwarded a message, or null if it has never done so.
	/// </summary>
	DateTime? LastForwardedAt { get; }
}
