namespace Selravo.Explorer.Source.Atlas;

/// <summary>An (Atlas ontology URI of a property) paired with its declared value RANGE.</summary>
internal sealed record AtlasPropertyRecord(
	string Uri,
	string? Label,
	string Range,
	bool IsObjectProperty,
	List<string>? AttachedTypes,
	AtlasCompoundRange? CompoundRange);

/// <summary>A compound measure's sub-structure container URI (distinct from the Compound value property itself).</summary>
internal sealed record AtlasCompoundRange(string BaseCompoundUri);

/// <summary>
/// Selects the measures of an authored Class from an Atlas-domain property set: properties
/// with a URI that are either plain (non-object) properties or compound value properties,
/// attached to one of the Class' Atlas type URIs, shaped to a provider RANGE.
/// </summary>
internal static class AtlasMeasureSelector
{
	/// <summary>
	/// Selects the Atlas properties applicable to a Class with the given Atlas type URIs, mapped
	/// to the <see cref="AtlasMeasureKind"/> this plugin's projection shapes each as.
	/// </summary>
	public static IReadOnlyList<AtlasMeasure> SelectMeasures(
		IEnumerable<AtlasPropertyRecord> properties,
		IReadOnlySet<string> applicableTypeUris) =>
		properties
			.Where(p => !string.IsNullOrEmpty(p.Uri))
			.Where(IsMeasure)
			.Where(p => AppliesToType(p, applicableTypeUris))
			.Select(p => new AtlasMeasure(
				PropertyUri: p.Uri,
				Label: LabelOrLocalName(p.Label, p.Uri),
				Kind: AtlasMeasureKind_FromRange(p.Range, p.Label)))
			.ToList();

	/// <summary>
	/// An object property counts as a measure only when it has a compound range; other object
	/// properties are dropped.
	/// </summary>
	private static bool IsMeasure(AtlasPropertyRecord p) =>
		// A compound value property is an object property in the ontology, yet IS a measure — it
		// carries a sub-structure container this plugin renders as a Measure with children.
		!p.IsObjectProperty || p.CompoundRange is not null;

	/// <summary>
	/// A property with null attached types never applies, even when the applicable set is empty.
	/// </summary>
	private static bool AppliesToType(AtlasPropertyRecord p, IReadOnlySet<string> applicableTypeUris) =>
		p.AttachedTypes is not null && p.AttachedTypes.Any(applicableTypeUris.Contains);

	private static string LabelOrLocalName(string? label, string uri) =>
		!string.IsNullOrWhiteSpace(label) ? label! : LocalName(uri);

	/// <summary>Trailing segment after the last <c>:</c> or <c>/</c>: <c>loc:instrument/temperature</c> → <c>temperature</c> (preserved exactly as declared).</summary>
	internal static string LocalName(string uri)
	{
		// A separator in the last position leaves the URI whole, e.g. "loc:" returns "loc:" and
		// "a/b" returns "b".
		var index = Math.Max(uri.LastIndexOf(':'), uri.LastIndexOf('/'));
		return index >= 0 && index < uri.Length - 1 ? uri[(index + 1)..] : uri;
	}

	/// <summary>Maps Atlas's RANGE (the declared value type, e.g. <c>STRING_T</c>, <c>DOUBLE_T</c>) — plus its quantity-name label — to this plugin's canonical kind.</summary>
	internal static AtlasMeasureKind AtlasMeasureKind_FromRange(string? range, string? label)
	{
		var rangeLower = range?.ToLowerInvariant() ?? "";
		var labelLower = label?.ToLowerInvariant() ?? "";

		// State is tested first and also checks the label, so a range of "STRING_T" with the label
		// "Valve state" maps to State rather than Text.
		if (Contains(rangeLower, "state", "enum", "enumeration") ||
		    Contains(labelLower, "state", "enum", "enumeration"))
		{
			return AtlasMeasureKind.State;
		}

		// Only the range is checked from here on; a null or empty range falls through to Numeric.
		if (rangeLower.Contains("bool"))
		{
			return AtlasMeasureKind.Boolean;
		}

		if (rangeLower.Contains("string") || rangeLower.Contains("text"))
		{
			return AtlasMeasureKind.Text;
		}

		// Default: numeric. Includes DOUBLE_T, INT32/INT64/LONG/FLOAT, etc.
		return AtlasMeasureKind.Numeric;
	}

	/// <summary>True if <paramref name="haystack"/> contains any of <paramref name="needles"/> (ordinal comparison).</summary>
	internal static bool Contains(string haystack, params string[] needles)
	{
		foreach (var needle in needles)
		{
			// The callers lower-case the haystack first, so the needles must stay lower-case for
			// matches to work.
			if (haystack.Contains(needle, StringComparison.Ordinal))
			{
				return true;
			}
		}

		return false;
	}
}
