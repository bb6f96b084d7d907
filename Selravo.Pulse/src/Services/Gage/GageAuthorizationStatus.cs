namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Outcome of a Gage authorization check.
/// </summary>
public enum GageAuthorizationStatus
{
	/// <summary>
	/// The request is allowed.
	/// </summary>
	Allowed,

	/// <summary>
	/// The request is blocked.
	/// </summary>
	Blocked,

	/// <summary>
	/// The request is forbidden.
	/// </summary>
	Forbidden,
}
