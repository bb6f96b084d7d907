/*
 * Gives read and write access to a loaded ontology: its classes (node types), functions,
 * properties, compound and enumeration types, per-class property pins and relationships. Content
 * enters through file, domain, library or directory loads, either from a path or from a content
 * source, and leaves through Save. IsDirty, LastSavedAt, CurrentDomainName and
 * LoadedEntryPointPath report that state. Node types, functions, properties and relationships each
 * have list, get, exists, add, remove and update members. Compound and enumeration types have no
 * update; like properties, they offer a dependents query instead.
 */
using System;
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Manages ontology data stored in JSON-LD files.
/// </summary>
public interface IOntologyStore
{
    bool IsDirty { get; }
    DateTime? LastSavedAt { get; }
    string? CurrentDomainName { get; }
    string? LoadedEntryPointPath { get; }

    void LoadFile(string filePath);
    void LoadDomain(string domainPath, string? domainName = null);
    void LoadLibrary(string libraryFilePath);
    void LoadDirectory(string directoryPath);

    public void LoadFile(IContentSource source, string relativePath);
    public void LoadDomain(IContentSource source, string domainRelativePath, string? domainName = null);
    public void LoadLibrary(IContentSource source, string libraryRelativePath);

    void Save(string filePath);

    bool IsSubjectOutsideSaveScope(string uri);

    void Clear();

    // Type Hierarchy
    IEnumerable<string> GetDirectSuperClasses(string uri);
    IEnumerable<string> GetAllClassUris();

    IEnumerable<string> GetPropertyRangeUnion(string propertyUri);

    string DescribeSubjectKind(string uri);

    // Node Types (Classes)
    IEnumerable<NodeDefinition> GetNodeTypes();
    /// <summary>
    /// The nullable result allows for a URI that has no source library.
    /// </summary>
    string? ResolveSourceLibrary(string uri);
    NodeDefinition? GetNodeType(string uri);
    bool NodeTypeExists(string uri);
    bool CompoundTypeExists(string uri);
    /// <summary>
    /// Returns the declared targets for one class as URI strings.
    /// </summary>
    IEnumerable<string> GetDeclaredAttachmentTargets(string classUri);
    /// <summary>
    /// Attach and Detach change one class–property link at a time, while SetClassAttachments below
    /// takes the whole list of property URIs for a class.
    /// </summary>
    void AttachPropertyToClass(string classUri, string propertyUri);
    void DetachPropertyFromClass(string classUri, string propertyUri);
    public void SetClassAttachments(string classUri, IReadOnlyList<string> propertyUris);
    void AddNodeType(NodeDefinition node);
    void RemoveNodeType(string uri);
    bool UpdateNodeType(string uri, UpdateNodeRequest update);

    IEnumerable<FunctionDefinition> GetFunctions();
    FunctionDefinition? GetFunction(string uri);
    bool FunctionExists(string uri);
    void AddFunction(FunctionDefinition function);
    void RemoveFunction(string uri);
    bool UpdateFunction(string uri, UpdateFunctionRequest update);

    IEnumerable<PropertyDefinition> GetProperties();
    PropertyDefinition? GetProperty(string uri);
    bool PropertyExists(string uri);
    void AddProperty(PropertyDefinition property);
    void RemoveProperty(string uri);
    bool UpdateProperty(string uri, UpdatePropertyRequest update);
    /// <summary>
    /// Lets a caller see what refers to a property before calling RemoveProperty.
    /// </summary>
    IEnumerable<PropertyDependent> GetPropertyDependents(string uri);

    IEnumerable<CompoundPropertyType> GetCompoundTypes();
    CompoundPropertyType? GetCompoundType(string uri);
    /// <summary>
    /// Adding takes a DataTypeDefinition, whereas the getters above return CompoundPropertyType, so
    /// the shapes written and read are different types.
    /// </summary>
    void AddCompoundType(DataTypeDefinition dataType);
    void RemoveCompoundType(string uri);
    IEnumerable<CompoundTypeDependent> GetCompoundTypeDependents(string uri);

    IEnumerable<EnumerationType> GetEnumTypes();
    EnumerationType? GetEnumType(string uri);
    /// <summary>
    /// As with compound types, the shape added (EnumTypeDefinition) differs from the shape returned
    /// (EnumerationType).
    /// </summary>
    void AddEnumType(EnumTypeDefinition enumType);
    void RemoveEnumType(string uri);
    IEnumerable<EnumTypeDependent> GetEnumTypeDependents(string uri);
    CompoundRangeSpec? GetCompoundRange(string propertyUri);

    // Per-class property pins
    IReadOnlyList<PropertyPin> GetDeclaredPropertyPins(string classUri);
    /// <summary>
    /// Sits beside GetDeclaredPropertyPins above and takes the same class URI. SetPropertyPins
    /// takes a whole pin list for a class, while RemovePropertyPins names a single property.
    /// </summary>
    IReadOnlyList<PropertyPin> GetEffectivePropertyPins(string classUri);
    void SetPropertyPins(string classUri, IReadOnlyList<PropertyPin> pins);
    void RemovePropertyPins(string classUri, string propertyUri);
    /// <summary>
    /// Effective range lookups are keyed by class and property together, unlike GetCompoundRange
    /// above, which takes only the property URI.
    /// </summary>
    CompoundRangeSpec? GetEffectiveCompoundRange(string classUri, string propertyUri);
    string? GetEffectiveScalarRange(string classUri, string propertyUri);
    IEnumerable<string> GetCompoundFieldRange(string baseCompoundUri, string fieldName);
    bool HasInlineIntersectionRange(string propertyUri);
    IEnumerable<OutputFieldLinksToInputFieldDefinition> GetOutputFieldLinksToInputFieldEdges();

    IEnumerable<RelationshipDefinition> GetRelationships();
    RelationshipDefinition? GetRelationship(string uri);
    bool IsRelationshipArchetype(string uri);
    /// <summary>
    /// Projection lookups return nullable results, so a relationship can have no traversal or
    /// inverse projection.
    /// </summary>
    TraversalProjection? GetTraversalProjection(string uri);
    InverseProjection? GetInverseProjection(string uri);
    bool RelationshipExists(string uri);
    void AddRelationship(RelationshipDefinition relationship);
    void RemoveRelationship(string uri);
    bool UpdateRelationship(string uri, UpdateRelationshipRequest update);
}
