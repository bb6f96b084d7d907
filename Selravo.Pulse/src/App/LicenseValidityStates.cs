namespace Selravo.Pulse.App;

/// <summary>
/// Interpretation of license validity states as strings.
/// </summary>
public static class LicenseValidityStates
{
	/// <summary>
	/// License is not yet effective.
	/// </summary>
	public const string NotYetEffective = "notYetEffective";
	/// <summary>
	/// License is active.
	/// </summary>
	public const string Active = "active";
	/// <summary>
	/// License is in grace period
	/// </summary>
	public const string Grace = "grace";
	/// <summary>
	/// License is expired
	/// </summary>
	public const string Expired = "expired";
	/// <summary>
	/// License is inactive
	/// </summary>
	public const string Inactive = "inactive";
}
