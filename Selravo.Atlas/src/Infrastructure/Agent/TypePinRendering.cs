/*
 * Turns property pins into short text fragments. Describe reports which open leaf paths of one
 * property are fixed to a member by pins, then lists the leaves no pin fixes along with their
 * allowed members. DescribeRelationship prints every pin of a relationship as one line. Both use
 * PathName so that an empty path reads as "value", and both shorten URIs with
 * PropertyDeferral.LocalName.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;
using Serilog;

namespace Selravo.Atlas.Infrastructure.Agent;

internal static class TypePinRendering
{
	/// <summary>
	/// A leaf is resolved when at least one pin sets an allowed-member override for its
	/// exact path. Renders " (pins: field=member, …, on Class)" plus an " - unresolved
	/// on this type (…)" note for any declared field path nobody constrains. Empty when
	/// the property has no fields.
	/// </summary>
	public static string Describe(string classUri, IReadOnlyList<PropertyPin> effectivePins,
		PropertyDefinition property)
	{
		var leaves = property.OpenLeaves;
		if (leaves == null || leaves.Count == 0) return "";
		// Only pins whose PropertyUri matches this property exactly are counted, and a null pin
		// list is treated as empty.
		var pins = (effectivePins ?? Array.Empty<PropertyPin>())
			.Where(p => string.Equals(p.PropertyUri, property.Uri, StringComparison.Ordinal)).ToList();
		var resolvedPaths = new HashSet<string>(StringComparer.Ordinal);
		var pinParts = new List<string>();
		foreach (var pin in pins)
		{
			var parts = new List<string>();
			foreach (var (path, member) in pin.FieldTypeOverrides)
			{
				// An override for a path that is not a declared leaf is skipped and does not mark
				// anything as resolved.
				if (!leaves.Any(l => l.Path == path)) continue;
				resolvedPaths.Add(path);
				var asPart = pin.FieldEnumOverrides != null
					&& pin.FieldEnumOverrides.TryGetValue(path, out var e)
					? " as " + PropertyDeferral.LocalName(e) : "";
				parts.Add(PathName(path) + "=" + PropertyDeferral.LocalName(member) + asPart);
			}
			// A pin with no matching override adds nothing, so its "on"/"inherited from" note is
			// dropped too.
			if (parts.Count == 0) continue;
			// A pin with an empty DeclaredOnUri is reported as declared on the class itself, not
			// as inherited.
			var on = string.Equals(pin.DeclaredOnUri, classUri, StringComparison.Ordinal)
				|| string.IsNullOrEmpty(pin.DeclaredOnUri)
					? "on " + PropertyDeferral.LocalName(classUri)
					: "inherited from " + PropertyDeferral.LocalName(pin.DeclaredOnUri);
			pinParts.Add("pins: " + string.Join(", ", parts) + ", " + on);
		}
		var text = pinParts.Count > 0 ? " (" + string.Join("; ", pinParts) + ")" : "";
		var unresolved = leaves.Where(l => !resolvedPaths.Contains(l.Path)).ToList();
		if (unresolved.Count > 0)
		{
			// For example, with leaves "" and "unit" where only "unit" is pinned, this produces
			// "the value is one of …", because here an empty path reads "the value" rather than
			// PathName's "value".
			var parts = string.Join("; ", unresolved.Select(l =>
				(l.Path.Length == 0 ? "the value" : l.Path) + " is one of "
				+ string.Join(", ", l.Members.Select(PropertyDeferral.LocalName))));
			text += " - unresolved on this type (" + parts + ")";
		}
		return text;
	}

	public static string DescribeRelationship(string relationshipUri, IReadOnlyList<PropertyPin> pins)
	{
		if (pins == null || pins.Count <= 0) return "";
		var parts = pins.Select(p =>
		{
			var members = p.FieldTypeOverrides.Select(kv =>
			{
				var asPart = p.FieldEnumOverrides != null && p.FieldEnumOverrides.TryGetValue(kv.Key, out var enumVal)
					? " as " + PropertyDeferral.LocalName(enumVal) : "";
				return PathName(kv.Key) + "=" + PropertyDeferral.LocalName(kv.Value) + asPart;
			});
			var inherited = string.IsNullOrEmpty(p.DeclaredOnUri) || string.Equals(p.DeclaredOnUri, relationshipUri, StringComparison.Ordinal)
				? "" : ", inherited from " + PropertyDeferral.LocalName(p.DeclaredOnUri);
			return $"{PropertyDeferral.LocalName(p.PropertyUri)} ({string.Join(", ", members)}{inherited})";
		});
		// The trailing newline lets the caller append this as its own line.
		return "- Edge Property Pins: " + string.Join(", ", parts) + "\n";
	}

	private static string PathName(string path) => path.Length == 0 ? "value" : path;
}
