namespace Selravo.Bridge.Abstractions;

/// <summary>Catalog metadata lookups available to bridge targets.</summary>
public interface IEgressMetadata
{
    /// <summary>Looks up a leaf path of a declared instance.</summary>
    MetadataLookup InstanceProperty(string instanceUri, string leafPath);

    /// <summary>Looks up an instance's display label.</summary>
    MetadataLookup InstanceLabel(string instanceUri);

    /// <summary>Looks up a type's display label.</summary>
    MetadataLookup TypeLabel(string typeUri);

    /// <summary>Looks up a property's display label.</summary>
    MetadataLookup PropertyLabel(string propertyUri);

    /// <summary>Looks up a member of an enum type by its key.</summary>
    EnumMemberLookup EnumMember(string enumTypeUri, string key);

    /// <summary>Returns the declaration of a type.</summary>
    EgressTypeDeclaration TypeDeclaration(string typeUri);

    /// <summary>Returns the type URI an instance is declared with.</summary>
    string InstanceTypeUri(string instanceUri);
}

/// <summary>Resolution outcome for a single metadata lookup against the project catalog.</summary>
public enum MetadataLookupStatus
{
    /// <summary>Key resolved against the current catalog snapshot. Label and EnumType may still be null.</summary>
    Resolved,

    /// <summary>Instance is declared in Atlas but the requested member is unknown to the catalog.</summary>
    NotDeclared,

    /// <summary>Catalog has not been consulted yet, the endpoint is unavailable, or another transient failure.</summary>
    Unavailable,
}
