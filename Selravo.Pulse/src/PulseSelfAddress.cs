using Selravo.Core.Agent;

using Selravo.Core.Configuration.Addressing;

using Microsoft.Extensions.Configuration;



namespace Selravo.Pulse;



/// <summary>
/// The address a Pulse process dials to reach itself - one resolver, one set of keys, shared by every caller.
///
/// <para>
/// <b>Resolution, in order.</b> (1) <see cref="OverrideKey"/>, when it is a valid origin that is not a bind
/// wildcard. (2) The origin an operator has stated for this deployment (<see cref="PulsePublicAddress"/>).
/// (3) Kestrel's configured HTTPS endpoint, with bind-everywhere hosts replaced by 'localhost'.
/// (4) The process default.
/// </para>
/// </summary>
public static class PulseLoopbackAddress
{

	public static readonly string OverrideKey = $"{GageSectionPaths.PulseRoot.Root}:SelfAddress";



	/// <summary>The Kestrel configuration key of the HTTPS endpoint.</summary>
	public const string HttpsUrlKey = "Kestrel:Endpoints:Https:Url";



	/// <summary>The process default, used when no other rung yields an address.</summary>
	public const string Fallback = "https://localhost:4542";



	/// <summary>
	/// The base URL (scheme, host and port, no path) Pulse dials to reach itself.
	/// </summary>
	public static string Base(IConfiguration configuration)
	{
		return Resolve(configuration).BaseUrl;
	}



	/// <summary>
	/// The same address with the given path appended.
	/// </summary>
	public static string At(IConfiguration configuration, string path)
	{
		return Base(configuration) + "/" + path.TrimStart('/');
	}



	/// <summary>
	/// The self-address together with <i>how</i> it was reached, and why a stated override was refused.
	/// An override is advisory, so a bad one falls through rather than failing startup.
	/// </summary>
	public static PulseSelfAddress Resolve(IConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration);

		string? stated = configuration[OverrideKey];
		// With no protocol path the stated value must reduce to a bare origin; a bind wildcard
		// yields null here too.
		string? honoured = Origin(stated, null);

		if (honoured is not null)
			return new PulseSelfAddress(honoured, PulseSelfAddressSource.Override, null);

		// A blank override is treated as unset, not refused, so no refusal is reported for it.
		string? refused = string.IsNullOrWhiteSpace(stated) ? null : OverrideRefusal(stated);

		string? publicAddress = PulsePublicAddress.Resolve(configuration).Origin;

		if (publicAddress is not null)
			return new PulseSelfAddress(publicAddress, PulseSelfAddressSource.PublicAddress, refused);

		// Any refusal is carried through to whichever rung answers, so startup can still report
		// it.
		PulseSelfAddress bind = Listener(configuration, refused);

		return bind;
	}



	/// <summary>
	/// The listener's own address: scheme, host and port from <see cref="HttpsUrlKey"/>, with bind-everywhere
	/// hosts named as 'localhost'; the process default when the key is unset or not a valid URI.
	/// </summary>
	internal static PulseSelfAddress Listener(IConfiguration configuration, string? refused = null)
	{
		ArgumentNullException.ThrowIfNull(configuration);

		string? bind = configuration[HttpsUrlKey];

		if (!string.IsNullOrWhiteSpace(bind))
		{
			// A bind value that is not a valid URI falls through to the default instead of
			// throwing.
			try
			{
				var listener = new Uri(Dialable(bind));
				return new PulseSelfAddress($"{listener.Scheme}://{listener.Host}:{listener.Port}",
					PulseSelfAddressSource.Bind, refused);
			}
			catch (UriFormatException) { }
		}

		return new PulseSelfAddress(Fallback, PulseSelfAddressSource.Fallback, refused);
	}



	/// <summary>
	/// 'url' with the bind-everywhere host (0.0.0.0 / [::] / *) named as 'localhost'.
	/// </summary>
	public static string Dialable(string url)
	{
		ArgumentNullException.ThrowIfNull(url);

		// Replacement is textual over the whole string, not only the host.
		return url
			.Replace("0.0.0.0", "localhost", StringComparison.Ordinal)
			.Replace("[::]", "localhost", StringComparison.Ordinal)
			.Replace("*", "localhost", StringComparison.Ordinal);
	}



	/// <summary>
	/// The origin of a stated address, or <c>null</c> when it does not parse or names a bind wildcard.
	/// </summary>
	private static string? Origin(string? stated, string? protocolPath)
	{
		if (!ComponentAddress.TryParseUrl(stated, protocolPath, out ComponentAddress? address, out _)
			|| IsBindWildcard(address.Host))
			return null;

		return address.BaseUrl;
	}



	internal static bool IsBindWildcard(string host)
	{
		// Only literal addresses equal to IPAddress.Any or IPv6Any count; host names never do.
		return System.Net.IPAddress.TryParse(host, out var address)
			&& (address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any));
	}



	private static string OverrideRefusal(string stated)
	{
		string given = stated.Trim();

		string cause = Uri.TryCreate(given, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.UserInfo)
			? string.Empty
			: $"'{given}' ";

		return $"{OverrideKey} {cause}was ignored: it must be a bare origin - scheme, host and port, as in https://pulse.example.com:4542 - carrying no path, query, fragment or credentials, and naming a real host rather than a bind wildcard.";
	}
}



/// <summary>
/// Pulse's own publicly stated origin.
/// </summary>
public static class PulsePublicAddress
{

	public const string Key = "Auth:PublicAddress";



	/// <summary>
	/// Resolves the stated public origin, and how it was reached.
	///
	/// <para>
	/// A stated value that is a valid https origin wins. Otherwise the origin is left to the request, and a
	/// stated value that failed validation is reported through <see cref="PulsePublicOrigin.Refused"/>.
	/// </para>
	/// </summary>
	public static PulsePublicOrigin Resolve(IConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration);

		string? stated = configuration[Key];

		// Stays null for a blank value: an unset key is not a refusal.
		string? refused = null;

		if (!string.IsNullOrWhiteSpace(stated))
		{
			if (TryHttpsOrigin(stated, out string? origin, out string? reason))
				return new PulsePublicOrigin(origin, PulsePublicAddressSource.PublicAddress, null);

			refused = reason;
		}

		// Origin is null both when nothing is stated and when validation failed; Refused tells the
		// two apart.
		return new PulsePublicOrigin(null, PulsePublicAddressSource.Request, refused);
	}



	/// <summary>Validates a stated origin: it must parse, use https and name a real host.</summary>
	private static bool TryHttpsOrigin(string stated, out string? origin, out string? reason)
	{
		origin = null;

		if (!ComponentAddress.TryParseUrl(stated, null, out ComponentAddress? address, out reason))
		{
			// Parsing may fail without giving a reason; a default keeps Refused non-null for a
			// refused non-blank value.
			reason ??= "nothing is stated";
			return false;
		}

		if (!address.UseTls)
		{
			reason = $"'{stated}' is not https; a browser is only ever sent to Pulse over TLS.";
			return false;
		}

		if (PulseLoopbackAddress.IsBindWildcard(address.Host))
		{
			reason = $"'{stated}' is a bind-all address, which no browser can reach.";
			return false;
		}

		origin = address.BaseUrl;
		return true;
	}
}



/// <summary>The address Pulse dials to reach itself, how it was reached, and any refused override.</summary>
public sealed record PulseSelfAddress(string BaseUrl, PulseSelfAddressSource Source, string? RefusedOverride);



/// <summary>Pulse's public origin, how it was resolved, and why a stated value was refused.</summary>
public sealed record PulsePublicOrigin(string? Origin, PulsePublicAddressSource Source, string? Refused);
