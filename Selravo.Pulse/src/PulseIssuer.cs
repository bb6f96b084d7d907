using Microsoft.Extensions.Configuration;



namespace Selravo.Pulse;



/// <summary>

/// The single authority on the Pulse token issuer.

///

/// <para>

/// The issuer is derived from the publicly stated address (<c>Auth:PublicAddress</c>) when one is set,

/// otherwise from the address Pulse's own listener answers on. <c>Auth:Issuer</c> is no longer read;

/// <see cref="RetiredValue"/> lets startup report a value still configured for it.

/// </para>

/// </summary>

public static class PulseIssuer

{

	/// <summary>The issuer path.</summary>

	public const string AuthPath = "/auth";



	/// <summary>The configuration key the derivation replaced.</summary>

	public const string RetiredKey = "Auth:Issuer";



	/// <summary>The placeholder value <c>appsettings.json</c> shipped for that key.</summary>

	public const string RetiredPlaceholder = "https://<YourIssuerDomain>";



	/// <summary>
	/// Resolves the issuer Pulse stamps on every token, with the provenance of how it was reached.

	/// <para>
	/// The publicly stated origin wins when an operator has stated a valid one; otherwise the address of
	/// Pulse's own https listener is used, falling back to the process default.
	/// </para>
	/// </summary>
	public static PulseIssuerIdentity Resolve(IConfiguration configuration)

	{

		ArgumentNullException.ThrowIfNull(configuration);



		// The public origin is consulted first; its refusal reason is not carried into the issuer,
		// only whether an origin was found.
		PulsePublicOrigin state = PulsePublicAddress.Resolve(configuration);

		if (state.Origin is not null)
			return new PulseIssuerIdentity((state.Origin + AuthPath), PulseIssuerSource.PublicAddress);

		// Listener is called directly rather than PulseLoopbackAddress.Resolve, so the SelfAddress
		// override never changes the issuer.
		PulseSelfAddress bind = PulseLoopbackAddress.Listener(configuration);
		// A Bind source maps to Listener; anything else means the process default was used and is
		// reported as Fallback.
		PulseIssuerSource source = bind.Source == PulseSelfAddressSource.Bind
			? PulseIssuerSource.Listener
			: PulseIssuerSource.Fallback;

		return new PulseIssuerIdentity((bind.BaseUrl + AuthPath), source);
	}



	/// <summary>
	/// The configured value of the retired key, unless it is missing, blank or the shipped placeholder -
	/// else <c>null</c>.
	/// </summary>
	public static string RetiredValue(IConfiguration configuration)

	{

		ArgumentNullException.ThrowIfNull(configuration);



		// Trimmed first, so a whitespace-only value counts as unset and returns null.
		string value = configuration[RetiredKey]?.Trim();

		if (string.IsNullOrEmpty(value))
			return null;

		// The placeholder match ignores case, so the shipped default is never reported as a live
		// setting.
		return string.Equals(value, RetiredPlaceholder, StringComparison.OrdinalIgnoreCase) ? null : value;
	}
}



/// <summary>The resolved issuer and how it was reached.</summary>
public sealed record PulseIssuerIdentity(string Issuer, PulseIssuerSource Source);
