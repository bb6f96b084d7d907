/*
 * Results of a metadata lookup, each pairing a MetadataLookupStatus with optional strings: the
 * shared NotDeclared and Unavailable instances carry nulls, and the Resolved factories fill in the
 * found values.
 */
namespace Selravo.Bridge.Abstractions;

public readonly record struct EnumMemberLookup(MetadataLookupStatus Status, string? Name, string? Label)
{
    public static readonly EnumMemberLookup NotDeclared = new(MetadataLookupStatus.NotDeclared, null, null);
    public static readonly EnumMemberLookup Unavailable = new(MetadataLookupStatus.Unavailable, null, null);

    /// <summary>
    /// Sets both Name and Label, whereas the NotDeclared and Unavailable instances leave both null.
    /// </summary>
    public static EnumMemberLookup Resolved(string name, string label) =>
        new(MetadataLookupStatus.Resolved, name, label);
}

public readonly record struct MetadataLookup(MetadataLookupStatus Status, string? Value)
{
    public static readonly MetadataLookup NotDeclared = new(MetadataLookupStatus.NotDeclared, null);
    public static readonly MetadataLookup Unavailable = new(MetadataLookupStatus.Unavailable, null);

    /// <summary>
    /// Sets Value, the one string that is null in the NotDeclared and Unavailable instances.
    /// </summary>
    public static MetadataLookup Resolved(string value) =>
        new(MetadataLookupStatus.Resolved, value);
}
