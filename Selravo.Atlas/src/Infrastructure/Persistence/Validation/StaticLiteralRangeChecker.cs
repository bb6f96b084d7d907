/*
 * Checks a literal value on an ontology property against the datatypes the ontology allows for it,
 * and returns an error message, or null when the value is accepted. CheckStaticLiteral first turns
 * a JsonElement into a plain CLR value and lets template placeholders through. It then either
 * hands the value to CheckCompoundLiteral, which walks an object field by field and recurses into
 * nested data types, or compares it with the property's scalar XSD ranges. Both paths keep only
 * known XSD primitives, skip blank values that cannot be strings, and accept on the first matching
 * range. Otherwise they build a message from the declared and inferred types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public static class StaticLiteralRangeChecker
{
    /// <summary>
    /// Matches a bracketed token such as "[Name]" or "[Name, arg]" anywhere in a string; a value
    /// containing one is left for later substitution and is not type-checked.
    /// </summary>
    private static readonly Regex TemplatePlaceholderRegex = new(
        @"\[\w+(?:,\s*[^\]]+)?\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns null when the value is acceptable and a readable message otherwise. When typeUri is
    /// given, a class restriction can narrow the range: its effective compound field pins or scalar
    /// range win over the property's own.
    /// </summary>
    public static string? CheckStaticLiteral(
        IOntologyStore ontology,
        string propertyUri,
        PropertyDefinition propertyDef,
        object value,
        string? typeUri = null)
    {
        // Unboxing first means the same checks apply whether the value arrived as parsed JSON or
        // as a CLR object.
        value = UnboxJsonElement(value);

        if (value is string s && TemplatePlaceholderRegex.IsMatch(s))
            return null;

        var compound = ResolveCompoundRange(ontology, propertyUri, propertyDef);

        if (compound is not null)
        {
            // Field pins come from the type's effective compound range first; the property's own
            // compound rule supplies them only when that gives none.
            var fieldTypeOverrides = !string.IsNullOrEmpty(typeUri)
                ? ontology.GetEffectiveCompoundRange(typeUri, propertyUri)?.FieldTypeOverrides
                : null;
            fieldTypeOverrides ??= (propertyDef.CompoundRange
                ?? ontology.GetCompoundRange(propertyUri))?.FieldTypeOverrides;

            return CheckCompoundLiteral(ontology, propertyUri, compound, value, fieldTypeOverrides, "", 0);
        }

        var scalarRangeUri = !string.IsNullOrEmpty(typeUri)
            ? ontology.GetEffectiveScalarRange(typeUri, propertyUri)
            : null;

        // Candidate ranges are the declared range plus any union the ontology records for the
        // property; a value passes if it fits any one of them.
        var ranges = new List<string>();
        if (!string.IsNullOrEmpty(propertyDef.Range)) ranges.Add(propertyDef.Range);
        ranges.AddRange(ontology.GetPropertyRangeUnion(propertyUri));
        // A restriction's range overrides the property's declared one.
        if (scalarRangeUri is not null)
        {
            ranges.Clear();
            ranges.Add(scalarRangeUri);
        }
        // With no range at all there is nothing to check against, so the value is accepted.
        if (ranges.Count == 0) return null;

        // Only known XSD primitives are checked; if no range is one, the value is left unchecked.
        var xsd = ranges.Where(XsdTypes.IsKnownXsdPrimitive).ToList();
        if (xsd.Count == 0) return null;

        if (IsBlankUnset(value, xsd)) return null;

        foreach (var r in xsd)
        {
            if (LiteralMatchesXsdType(value, r)) return null;
        }

        var inferred = InferActualLiteralType(value);
        // With one range the message names it, e.g. xsd:integer; with several it reads as a union,
        // e.g. rdfs:Datatype owl:unionOf {xsd:integer, xsd:double}.
        var declared = xsd.Count == 1
            ? CurieFromXsdUri(xsd[0])
            : $"rdfs:Datatype owl:unionOf {{{string.Join(", ", xsd.Select(CurieFromXsdUri))}}}";

        var valueDisplay = value is string vs ? $"'{vs}'" : value.ToString();
        return $"Static literal {valueDisplay} on property '{propertyUri}' does not match " +
               $"the property's range ({declared}); inferred actual type is '{inferred}'.";
    }

    /// <summary>
    /// Finds the compound data type for the property. A declared Range naming a compound type wins;
    /// with no declared Range, the property's compound rule, or the ontology's, supplies a base
    /// compound URI. A declared Range that is not a compound type gives null, so the caller falls
    /// back to scalar checks.
    /// </summary>
    private static CompoundPropertyType? ResolveCompoundRange(IOntologyStore ontology, string propertyUri, PropertyDefinition propertyDef)
    {
        if (!string.IsNullOrEmpty(propertyDef.Range))
        {
            var direct = ontology.GetCompoundType(propertyDef.Range);
            if (direct is not null) return direct;
        }
        if (string.IsNullOrEmpty(propertyDef.Range))
        {
            var rule = propertyDef.CompoundRange ?? ontology.GetCompoundRange(propertyUri);
            if (rule is not null) return ontology.GetCompoundType(rule.BaseCompoundUri);
        }
        return null;
    }

    private static string? CheckCompoundLiteral(
        IOntologyStore ontology, string propertyUri, CompoundPropertyType compound, object value,
        IReadOnlyDictionary<string, string>? pins, string pathPrefix, int depth)
    {
        // Nesting deeper than 16 levels is accepted without checking, which bounds the recursion
        // on data types that refer to themselves.
        if (depth > 16) return null;

        if (value is string ts && TemplatePlaceholderRegex.IsMatch(ts)) return null;

        // Passing a null name only tests whether the value is object-shaped; a scalar such as 42
        // or "abc" is rejected with the list of expected fields.
        if (!TryGetObjectMember(value, null, out _))
        {
            var where = pathPrefix.Length == 0 ? $"property '{propertyUri}'" : $"field '{pathPrefix.TrimEnd('.')}' of property '{propertyUri}'";
            var fieldList = string.Join(", ", compound.Fields.Select(f => f.Name));
            var display = value is string vs ? $"'{vs}'" : value.ToString();
            return $"Static literal {display} on {where} must be an object with the fields of data type " +
                   $"'{compound.Uri}' ({fieldList}); a data-type value is entered field by field.";
        }

        // Stops at the first field that fails and returns only that message; absent and null
        // fields are skipped, so a partial object passes.
        foreach (var field in compound.Fields)
        {
            if (!TryGetObjectMember(value, field.Name, out var fv) || fv is null) continue;
            var fieldValue = UnboxJsonElement(fv);
            if (fieldValue is JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined }) continue;
            // fieldPath is the dotted path from the outer object, e.g. "address.zip"; it is both
            // the key for pins and the name shown in messages.
            var fieldPath = pathPrefix + field.Name;

            // A field whose type is itself a compound type is checked recursively instead of as a
            // literal.
            if (!string.IsNullOrEmpty(field.TypeUri))
            {
                var nested = ontology.GetCompoundType(field.TypeUri);
                if (nested is not null)
                {
                    var nestedError = CheckCompoundLiteral(
                        ontology, propertyUri, nested, fieldValue, pins, fieldPath + ".", depth + 1);
                    if (nestedError is not null) return nestedError;
                    continue;
                }
            }

            if (fieldValue is string fts && TemplatePlaceholderRegex.IsMatch(fts)) continue;

            var fieldRanges = new List<string>();
            // A pinned type for this exact path replaces both the field's own type and its
            // property's ranges.
            if (pins is not null && pins.TryGetValue(fieldPath, out var pinned) && !string.IsNullOrEmpty(pinned))
                fieldRanges.Add(pinned);
            else
            {
                if (!string.IsNullOrEmpty(field.TypeUri)) fieldRanges.Add(field.TypeUri);
                if (!string.IsNullOrEmpty(field.PropertyUri)) fieldRanges.AddRange(ontology.GetPropertyRangeUnion(field.PropertyUri));
            }
            // Distinct keeps the union message from repeating a type that came from both the field
            // type and its property.
            var fieldXsd = fieldRanges.Where(XsdTypes.IsKnownXsdPrimitive).Distinct().ToList();
            if (fieldXsd.Count == 0) continue;
            if (IsBlankUnset(fieldValue, fieldXsd)) continue;
            if (fieldXsd.Any(t => LiteralMatchesXsdType(fieldValue, t))) continue;

            var inferred = InferActualLiteralType(fieldValue);
            var declared = fieldXsd.Count == 1
                ? CurieFromXsdUri(fieldXsd[0])
                : $"rdfs:Datatype owl:unionOf {{{string.Join(", ", fieldXsd.Select(CurieFromXsdUri))}}}";
            var fieldDisplay = fieldValue is string fv2 ? $"'{fv2}'" : fieldValue.ToString();
            return $"Static literal {fieldDisplay} for field '{fieldPath}' of property '{propertyUri}' does not " +
                   $"match the field's type ({declared}); inferred actual type is '{inferred}'.";
        }

        return null;
    }

    /// <summary>
    /// Reports whether value is a JSON object or a dictionary and, when name is given, fetches that
    /// member. With a null name it returns true for any such object and leaves member null; any
    /// other value, including a JSON array, returns false.
    /// </summary>
    private static bool TryGetObjectMember(object value, string? name, out object? member)
    {
        member = null;
        switch (value)
        {
            case JsonElement { ValueKind: JsonValueKind.Object } je:
                if (name is null) return true;
                if (!je.TryGetProperty(name, out var prop)) return false;
                member = prop;
                return true;

            // Checked before the non-generic IDictionary, so a Dictionary<string, object?> is read
            // through this branch.
            case System.Collections.Generic.IDictionary<string, object?> dict:
                if (name is null) return true;
                return dict.TryGetValue(name, out member);

            case System.Collections.IDictionary dict:
                if (name is null) return true;
                if (!dict.Contains(name)) return false;
                member = dict[name];
                return true;
        }
        return false;
    }

    /// <summary>
    /// Turns a JSON string, number or boolean into a string, a long or double, or a bool; for
    /// example 7 becomes 7L and 7.5 becomes 7.5. Objects, arrays and null stay as JsonElement so
    /// callers can still inspect them.
    /// </summary>
    internal static object UnboxJsonElement(object value)
    {
        if (value is not JsonElement element) return value;
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number when element.TryGetInt64(out var l) => l,
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => element,
        };
    }

    /// <summary>
    /// A blank or whitespace string counts as not set unless xsd:string is a candidate, so "" under
    /// xsd:integer is skipped rather than reported.
    /// </summary>
    private static bool IsBlankUnset(object value, IReadOnlyCollection<string> xsdCandidates)
    {
        const string xsdString = "http://www.w3.org/2001/XMLSchema#string";
        return value is string s && string.IsNullOrWhiteSpace(s) && !xsdCandidates.Contains(xsdString);
    }

    /// <summary>
    /// Decides whether a value, or a string spelling of it, fits one XSD type; strings are parsed
    /// with the invariant culture, so "3.5" fits xsd:double whatever the machine's locale.
    /// </summary>
    private static bool LiteralMatchesXsdType(object value, string xsdTypeUri)
    {
        switch (xsdTypeUri)
        {
            case "http://www.w3.org/2001/XMLSchema#string":
                // Every value has a string form, so xsd:string accepts anything.
                return true;

            case "http://www.w3.org/2001/XMLSchema#boolean":
                if (value is bool) return true;
                return value is string bs && bool.TryParse(bs, out _);

            case "http://www.w3.org/2001/XMLSchema#integer":
            case "http://www.w3.org/2001/XMLSchema#int":
            case "http://www.w3.org/2001/XMLSchema#long":
                if (value is int or long) return true;
                // A whole-valued double such as 3.0 counts as an integer; 3.5 does not.
                if (value is double d && d == Math.Truncate(d)) return true;
                return value is string scA && long.TryParse(
                    scA,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out _);

            case "http://www.w3.org/2001/XMLSchema#double":
            case "http://www.w3.org/2001/XMLSchema#float":
                // Integral values widen to floating point, so 4 fits xsd:double.
                if (value is double or float or int or long) return true;
                return value is string scF && double.TryParse(
                    scF,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out _);

            case "http://www.w3.org/2001/XMLSchema#dateTime":
                if (value is DateTime or DateTimeOffset) return true;
                return value is string scD && DateTime.TryParse(
                    scD,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out _);

            // Any URI not handled here yields false, so a value whose only candidates fall here is
            // reported as a mismatch.
            default:
                return false;
        }
    }

    /// <summary>
    /// Names the XSD type the value looks like, for the message; anything else reports its CLR type
    /// name, for example JsonElement for a JSON array.
    /// </summary>
    private static string InferActualLiteralType(object value) => value switch
    {
        bool => "xsd:boolean",
        int => "xsd:integer",
        long => "xsd:long",
        double => "xsd:double",
        float => "xsd:float",
        DateTime => "xsd:dateTime",
        DateTimeOffset => "xsd:dateTime",
        string => "xsd:string",
        _ => value.GetType().Name,
    };

    /// <summary>
    /// Shortens a URI in the XSD namespace to its xsd: form, so the namespace URI for integer
    /// becomes xsd:integer; other URIs are returned unchanged.
    /// </summary>
    private static string CurieFromXsdUri(string uri) =>
        uri.StartsWith("http://www.w3.org/2001/XMLSchema#", StringComparison.Ordinal)
            ? "xsd:" + uri.Substring("http://www.w3.org/2001/XMLSchema#".Length)
            : uri;
}
