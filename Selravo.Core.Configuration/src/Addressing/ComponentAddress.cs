namespace Selravo.Core.Configuration.Addressing;

/// <summary>
/// The address of a SelraVo component (Atlas, BookKeeper, or any future peer):
/// the <b>host, port and whether the connection uses TLS</b>.
/// <para>
/// Paths, schemes and routes do not belong here. A protocol's URL path — e.g.
/// <c>/api/v1/…</c> on a REST peer — is a protocol constant and is composed in
/// code. See <see cref="UrlWithPath"/> — the single sanctioned composition
/// point — and <see cref="TryParseUrl"/> for the migration path that retires
/// legacy URL fields.
/// </para>
/// </summary>
public sealed record ComponentAddress(String Host, Int32 Port, Boolean UseTls)
{
	// ── Composition (single site) ──────────────────────────────────────────────

	/// <summary>
	/// The base URL of the component, built in exactly one place: scheme from
	/// <see cref="UseTls"/>, authority from host and port. An IPv6 host is
	/// bracketed; a host that is already bracketed is left as it is.
	/// </summary>
	public String BaseUrl => $"http{(UseTls ? "s" : String.Empty)}://{Authority(Host)}:{Port}";

	/// <summary>
	/// Composes a request URL from the configured address and a protocol path.
	/// </summary>
	/// <param name="protocolPath">
	/// The component's literal API root, e.g. <c>"/api/v1/migration/stream"</c>
	/// (see <see cref="NormalisePath"/>).
	/// </param>
	public String UrlWithPath(String protocolPath) => BaseUrl + NormalisePath(protocolPath);

	// ── Migration path for legacy URL fields ───────────────────────────────────

	/// <summary>
	/// Whether a legacy URL-shaped value is effectively unset — null, empty, or
	/// <b>all-whitespace</b>.
	/// </summary>
	/// <remarks>
	/// This exists because <c>string.IsNullOrEmpty(" ")</c> is <c>false</c>: an
	/// address wiped down to a space must not read as configured. Callers reading
	/// a legacy field should go through this rather than re-deriving it, so that
	/// "unset" collapses to one answer everywhere.
	/// </remarks>
	public static Boolean IsUnconfigured(String? url) => String.IsNullOrWhiteSpace(url);

	/// <summary>
	/// Parses a legacy URL-shaped address (e.g. <c>http://h:8443</c>) into
	/// structured form — the <b>only</b> sanctioned route for honouring an
	/// existing URL-shaped configuration file during migration.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Only an <c>http</c>/<c>https</c> URL that <em>is</em> the configured
	/// address and states nothing the triple cannot express survives: any other
	/// scheme, a credential, a query or fragment, or a custom path would
	/// silently change what is being connected to. <paramref name="protocolPath"/>
	/// exists so that a legacy path equal to the route composed in code is
	/// recognised as redundant — and a path that <em>isn't</em> that route is
	/// refused like the rest.
	/// </para>
	/// </remarks>
	/// <param name="url">
	/// The legacy URL — null, empty or whitespace is not configured and is
	/// refused with no failure.
	/// </param>
	/// <param name="address">The parsed address, or <c>null</c> when refused.</param>
	/// <param name="failure">
	/// <b>Why</b> the URL could not be migrated, or <c>null</c> when there is
	/// nothing to migrate — so "unset" can be told apart from "unreadable".
	/// </param>
	/// <returns>
	/// <c>true</c> iff URL migration <i>succeeded</i>; <c>false</c> on an unset
	/// URL, or a present URL that cannot be migrated.
	/// </returns>
	public static Boolean TryParseUrl(String? url, String protocolPath, out ComponentAddress? address, out String? failure)
	{
		// Both outs are cleared first, so every early return leaves a null address.
		address = null;
		failure = null;
		// An unset URL returns false with failure still null, which is how callers tell unset from
		// unreadable.
		if (IsUnconfigured(url)) return false;  // not an error
		// Surrounding whitespace from a hand-edited file is trimmed so it does not make parsing
		// fail.
		var raw = url!.Trim();

		// A bare host such as 'atlas' is not absolute, so it gives no scheme to derive UseTls
		// from.
		if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
		{
			failure = $"'{Redact(raw)}' is not an absolute URL, so it states neither a scheme nor, " +
				"therefore, whether the link uses TLS. State the address as Host, Port and UseTls.";
			return false;
		}
		if (!IsHttp(uri))
		{
			failure = $"'{Redact(raw)}' uses the '{uri.Scheme}' scheme; only 'http' and 'https' can " +
				"be expressed as a UseTls flag. State the address as Host, Port and UseTls.";
			return false;
		}
		// DnsSafeHost yields an IPv6 host without brackets. Authority adds them back when the URL
		// is composed.
		if (uri.DnsSafeHost.Length == 0)
		{
			failure = $"'{Redact(raw)}' names no host. State the address as Host, Port and UseTls.";
			return false;
		}
		// This message leaves the URL out entirely, so a password in it never reaches the log.
		if (!String.IsNullOrEmpty(uri.UserInfo))
		{
			failure = "the Atlas address carries credentials in its authority, which the Host/Port/UseTls " +
				"triple cannot express; dropping them would change what authenticates. Remove them and state " +
				"the address as Host, Port and UseTls.";
			return false;
		}
		if (!String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment))
		{
			failure = $"'{Redact(raw)}' carries a query or fragment, which the Host/Port/UseTls triple " +
				"cannot express. Remove it and state the address as Host, Port and UseTls.";
			return false;
		}

		var legacyPath = NormalisePath(uri.AbsolutePath);
		var expected = NormalisePath(protocolPath);
		if (legacyPath.Length > 0 && !String.Equals(legacyPath, expected, StringComparison.OrdinalIgnoreCase))
		{
			// A custom path cannot be carried by the triple, and discarding it
			// would move the connection elsewhere.
			failure = $"'{Redact(raw)}' carries the path '{uri.AbsolutePath}', but the route is a " +
				$"protocol constant composed in code{(expected.Length == 0 ? String.Empty : $" ('{expected}')")}" +
				". A Host/Port/UseTls triple cannot carry a custom path, and discarding this one would move " +
				"the connection elsewhere.";
			return false;
		}

		// uri.Port supplies the scheme default when none is written: 80 for http, 443 for https.
		address = new ComponentAddress(uri.DnsSafeHost, uri.Port, IsTls(uri));
		return true;
	}

	private static Boolean IsHttp(Uri uri)
		=> uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
		|| uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

	private static Boolean IsTls(Uri uri)
		=> uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

	// Normalises a URL path so that a legacy '/api/v1/' and the composed
	// '/api/v1' compare equal.
	private static String NormalisePath(String? path)
	{
		// Null, empty, whitespace and "/" all normalise to empty, meaning no path.
		if (String.IsNullOrWhiteSpace(path)) return String.Empty;
		var p = path.Trim().TrimEnd('/');
		if (p.Length == 0) return String.Empty;
		// Example: "api/v1/" becomes "/api/v1".
		return p.StartsWith('/') ? p : "/" + p;
	}

	/// <summary>
	/// A colon marks an IPv6 literal. For example, "::1" becomes "[::1]" so its colons are not read
	/// as a port separator.
	/// </summary>
	private static String Authority(String host)
		=> host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;

	/// <summary>
	/// A URL can carry a password in its own text, and a failure message is
	/// written to the log and shown to the customer — so a URL with credentials
	/// is named only generically.
	/// </summary>
	private static String Redact(String url)
		=> Uri.TryCreate(url, UriKind.Absolute, out var parsed) && !String.IsNullOrEmpty(parsed.UserInfo)
			? "the configured address"
			: url;
}
