namespace Selravo.Atlas.Shared.Model;

// XSD Simple Types — the wire's type system, represented as full XSD type URIs.
public static class XsdTypes
{
    /// <summary>
    /// The namespace ends in '#', so each constant is namespace plus local name, and matching is an
    /// exact, case-sensitive string comparison.
    /// </summary>
    public const string XsdNs = "http://www.w3.org/2001/XMLSchema#";
    public const string String = $"{XsdNs}string";
    public const string Double = $"{XsdNs}double";
    public const string Float = $"{XsdNs}float";
    public const string Integer = $"{XsdNs}integer";
    public const string Int = $"{XsdNs}int";
    public const string Long = $"{XsdNs}long";
    public const string Boolean = $"{XsdNs}boolean";
    public const string DateTime = $"{XsdNs}dateTime";

    /// <summary>
    /// The column storage type for a property's XSD type URI. xsd:dateTime is stored as ticks (long).
    /// The public-facing types are given by <see cref="GetPublicClrType"/>
    /// (e.g., xsd:dateTime public type is System.DateTime, column storage is long ticks).
    /// </summary>
    public static System.Type GetColumnClrType(string? typeUri) => typeUri switch
    {
        String   => typeof(string),
        Double   => typeof(double),
        Float    => typeof(float),
        Integer  => typeof(int),
        Int      => typeof(int),
        Long     => typeof(long),
        Boolean  => typeof(bool),
        DateTime => typeof(long), // stored as ticks
        _        => typeof(string) // unknown / null wire → string column
    };

    /// <summary>
    /// Must list the same URIs as the switches here and in XsdCoercion. ToColumn relies on it for
    /// the whitespace-to-null rule, and ToPublic relies on it for pass-through.
    /// </summary>
    public static bool IsKnownXsdPrimitive(string typeUri) => typeUri switch
    {
        String or Double or Float or Integer or Boolean or Int or Long or DateTime => true,
        _ => false
    };

    // Public type for a typed accessor, NOT the column storage type above. Returns
    // null for null or an unknown type URI.
    public static System.Type? GetPublicClrType(string? typeUri) => typeUri switch
    {
        String   => typeof(string),
        Double   => typeof(double),
        Float    => typeof(float),
        Integer  => typeof(int),
        Int      => typeof(int),
        Long     => typeof(long),
        Boolean  => typeof(bool),
        DateTime => typeof(System.DateTime),
        _        => null
    };

    // Normalizes a bare lexical datatype name ("string") to the xsd: form ("xsd:string").
    // Values containing ':', '#' or '/' and unknown bare names are returned unchanged.
    public static string NormalizeBareDatatypeName(string? value)
    {
        // Null and whitespace come back untouched, not trimmed.
        if (string.IsNullOrWhiteSpace(value))
            return value;
        // Checked on the untrimmed value.
        if (value.Contains(':') || value.Contains('#') || value.Contains('/'))
            return value;
        // Case-insensitive: " DateTime " gives "xsd:dateTime". That prefixed form is not equal to
        // the full-URI constants above.
        return value.Trim().ToLowerInvariant() switch
        {
            "string"   => "xsd:string",
            "double"   => "xsd:double",
            "float"    => "xsd:float",
            "integer"  => "xsd:integer",
            "int"      => "xsd:int",
            "long"     => "xsd:long",
            "boolean"  => "xsd:boolean",
            "datetime" => "xsd:dateTime",
            _ => value
        };
    }
}
