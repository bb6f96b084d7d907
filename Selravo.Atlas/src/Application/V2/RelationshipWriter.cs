using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// V2 relationship-type writer. Backs both the API endpoint and the
/// <c>atlas:relationships</c> MCP tool.
/// </summary>
/// <remarks>
/// In the update half, an endpoint reference supplied as "" is passed
/// on as empty rather than resolved, and union refs resolve
/// unconditionally.
/// </remarks>
internal static class RelationshipWriter
{
    /// <summary>Short alias for the <c>contains</c> base type.</summary>
    private const string ContainsAlias = "contains";

    /// <summary>Short alias for the plain-relationship base type.</summary>
    private const string RelatesAlias = "relates";

    public static Result<RelationshipDefinition> Create(
        IOntologyStore ontology,
        string scope,
        AddRelationshipRequest request)
    {
        var nameErr = LocalNameRule.CheckNewName(
            request.Name, "Relationship", "Relationship");
        if (nameErr is not null)
            return Result.Failure<RelationshipDefinition>(nameErr);

        var uri = UrnHelper.BuildUri(scope, request.Name);

        // ---- Cross-kind uniqueness (see KeyCollisionGuard) ---------
        var crossKind = KeyCollisionGuard.CrossKind(
            ontology, uri, "Relationship", "Relationship", "create");
        // Cross-kind clashes are checked before the same-kind duplicate check, so a name taken by
        // another kind of entity reports that clash rather than AlreadyExists.
        if (crossKind is not null)
            return Result.Failure<RelationshipDefinition>(crossKind);

        if (ontology.RelationshipExists(uri))
        {
            return Result.Failure<RelationshipDefinition>(
                new Error(
                    "Relationship.AlreadyExists",
                    $"Relationship '{request.Name}' already exists",
                    ErrorType.Conflict));
        }

        // ---- Resolve endpoints -------------------------------------
        var nodeUris = ontology.GetNodeTypes().Select(n => n.Uri).ToList();
        // Ordinal set so the endpoint resolvers and the cross-library guard share one
        // case-sensitive membership test.
        var allClassUris = ontology.GetAllClassUris().ToHashSet(StringComparer.Ordinal);

        var sourceUri = UrnHelper.ResolveEndpointUri(
            scope, request.SourceNodeType, ontology.NodeTypeExists, nodeUris, allClassUris.Contains);
        var targetUri = UrnHelper.ResolveEndpointUri(
            scope, request.TargetNodeType, ontology.NodeTypeExists, nodeUris, allClassUris.Contains);

        // Resolve union endpoints. Independent per side (each side may
        // be a union on its own), so a union source and a single target
        // are handled in one POST.
        var sourceUnion = ResolveEndpointUnion(
            request.SourceUnion, scope, ontology, nodeUris, allClassUris.Contains);
        var targetUnion = ResolveEndpointUnion(
            request.TargetUnion, scope, ontology, nodeUris, allClassUris.Contains);

        // Every endpoint, including each union member, is checked together, so a single disallowed
        // member rejects the whole request before anything is stored.
        var refError = CrossLibraryReferenceGuard.Check(
            ontology,
            scope,
            EndpointReferences(sourceUri, targetUri, sourceUnion, targetUnion),
            "Relationship endpoint",
            allClassUris);
        if (refError is not null)
            return Result.Failure<RelationshipDefinition>(refError);

        // ---- Resolve base type -------------------------------------
        var baseTypeUri = ResolveBaseTypeUri(ontology, scope, request.BaseType);
        if (baseTypeUri is null)
        {
            return Result.Failure<RelationshipDefinition>(
                new Error(
                    "Relationship.UnknownBaseType",
                    $"Base type '{request.BaseType}' does not name an existing " +
                    "relationship type. Use 'contains', 'relates', a framework root, " +
                    "or the name of a relationship to specialize.",
                    ErrorType.Validation));
        }

        // ---- Resolve direct properties + enum memberships ----------
        var properties = UrnHelper.ResolveToExistingPropertyUris(scope, request.Properties, ontology);

        // Stamp PropertyPins. Validate-then-build so a draft can't enter
        // an unrenderable state. The type's own direct properties are
        // candidates even pre-stamp: a bare-ref first save is the same
        // save that establishes the pin.
        var inherited = ontology.GetRelationship(baseTypeUri)?.Properties
            ?? Array.Empty<string>();
        // Distinct with ordinal comparison keeps a property listed both directly and on the base
        // from appearing twice. Example: direct [a, b] and base [b, c] give [a, b, c].
        var typePinProperties = properties.Concat(inherited)
            .Distinct(StringComparer.Ordinal).ToList();
        var typePinBuild = TypePinWriter.Build(
            ontology, scope, uri, TypePinWriter.Surface.Relationship,
            typePinProperties, [baseTypeUri], request.PropertyPins,
            request.PropertyEnumPins);
        if (typePinBuild.IsFailure)
            return Result.Failure<RelationshipDefinition>(typePinBuild.Error);

        var definition = new RelationshipDefinition(
            Uri: uri,
            Label: request.Label,
            BaseType: baseTypeUri,
            Parent: null!,
            SourceNodeType: sourceUri,
            TargetNodeType: targetUri,
            Properties: properties,
            Comment: request.Comment,
            InverseName: request.InverseName,
            SourceUnion: sourceUnion,
            TargetUnion: targetUnion,
            IsAbstract: request.IsAbstract,
            PropertyPins: typePinBuild.Value.Count > 0 ? typePinBuild.Value : null);
        ontology.AddRelationship(definition);

        // The stored copy is returned when the store has one, so the response reflects any
        // normalisation made on add; the local definition is the fallback.
        var created = ontology.GetRelationship(uri) ?? definition;
        return Result.Success(created);
    }

    public static Result<RelationshipDefinition> Update(
        IOntologyStore ontology,
        string scope,
        string name,
        UpdateRelationshipApiRequest update)
    {
        var uri = UrnHelper.BuildUri(scope, name);

        var nodeUris = ontology.GetNodeTypes().Select(n => n.Uri).ToList();
        var allClassUris = ontology.GetAllClassUris().ToHashSet(StringComparer.Ordinal);

        var sourceUri = ResolveEndpoint(
            ontology, scope, update.SourceNodeType, nodeUris, allClassUris.Contains);
        var targetUri = ResolveEndpoint(
            ontology, scope, update.TargetNodeType, nodeUris, allClassUris.Contains);

        // Union endpoints resolve unconditionally — only the single
        // endpoint fields pass a blank reference through unresolved.
        var sourceUnion = ResolveEndpointUnion(
            update.SourceUnion, scope, ontology, nodeUris, allClassUris.Contains);
        var targetUnion = ResolveEndpointUnion(
            update.TargetUnion, scope, ontology, nodeUris, allClassUris.Contains);

        // On update, null endpoints and empty strings also reach the guard as references.
        var refError = CrossLibraryReferenceGuard.Check(
            ontology,
            scope,
            EndpointReferences(sourceUri, targetUri, sourceUnion, targetUnion),
            "Relationship endpoint",
            allClassUris);
        if (refError is not null)
            return Result.Failure<RelationshipDefinition>(refError);

        var properties = update.Properties is null
            ? null
            : UrnHelper.ResolveToExistingPropertyUris(scope, update.Properties, ontology);

        // Only validate the pin surface when the request actually carries
        // pin input; a label-only patch shouldn't reject because some
        // unrelated property candidate lost type-sanity.
        IReadOnlyList<PropertyPin>? typePins = null;
        if (update.PropertyPins is not null || update.PropertyEnumPins is not null)
        {
            // Existence is checked here only because pin validation needs the stored definition;
            // without pin input, a missing type is caught later by UpdateRelationship returning
            // false.
            var existing = ontology.GetRelationship(uri);
            if (existing is null)
                return Result.Failure<RelationshipDefinition>(
                    Error.EntityNotFound("Relationship", name));
            // Inherited candidates come from the direct parent only; a type with no parent
            // contributes none, and a parent that no longer resolves also contributes none rather
            // than failing.
            var patchInherited = existing.Parent is null
                ? Array.Empty<string>()
                : ontology.GetRelationship(existing.Parent)?.Properties
                    ?? Array.Empty<string>();
            // When the patch omits Properties, pins validate against the stored property list, so
            // a pin-only patch still sees the type's current direct properties.
            var effective = (properties ?? existing.Properties)
                .Concat(patchInherited)
                .Distinct(StringComparer.Ordinal).ToList();
            var built = TypePinWriter.Build(
                ontology, scope, uri, TypePinWriter.Surface.Relationship,
                effective, TypePinWriter.Ancestors(ontology, uri),
                update.PropertyPins ?? new Dictionary<string, IReadOnlyDictionary<string, string>>(),
                update.PropertyEnumPins);
            if (built.IsFailure)
                return Result.Failure<RelationshipDefinition>(built.Error);
            typePins = built.Value;
        }

        // Fields left null are passed through unchanged for the store to treat as not supplied;
        // typePins is null whenever the request carried no pin input.
        var updateRequest = new UpdateRelationshipRequest(
            update.Label,
            sourceUri,
            targetUri,
            properties,
            update.Comment,
            update.InverseName,
            sourceUnion,
            targetUnion,
            update.IsAbstract,
            typePins);

        if (!ontology.UpdateRelationship(uri, updateRequest))
            return Result.Failure<RelationshipDefinition>(
                Error.EntityNotFound("Relationship", name));

        // Non-null because UpdateRelationship has just confirmed the entry exists.
        return Result.Success(ontology.GetRelationship(uri)!);
    }

    private static string? ResolveBaseTypeUri(IOntologyStore ontology, string scope, string baseType)
    {
        // An empty, whitespace or null base type defaults to the plain relationship root, the same
        // as the "relates" alias.
        if (string.IsNullOrWhiteSpace(baseType) || baseType == RelatesAlias)
            return "urn:atlas:vocab:RelationshipBase";
        if (baseType == ContainsAlias)
            return "urn:atlas:vocab:ContainsBase";
        if (baseType == "urn:atlas:vocab:ContainsBase" || baseType == "urn:atlas:vocab:RelationshipBase")
            return baseType;

        // A bare framework root name such as "ContainsBase" maps to its vocab URI. Any other name
        // falls through to lookup among existing relationships.
        var frameworkUri = "urn:atlas:vocab:" + baseType;
        if (frameworkUri == "urn:atlas:vocab:ContainsBase" || frameworkUri == "urn:atlas:vocab:RelationshipBase")
            return frameworkUri;

        var resolved = UrnHelper.ResolveToExistingUri(
            scope,
            baseType,
            ontology.RelationshipExists,
            ontology.GetRelationships().Select(r => r.Uri));

        // The existence check is repeated so that a resolver result naming no stored relationship
        // still yields null and the caller's UnknownBaseType error.
        if (resolved is null || !ontology.RelationshipExists(resolved))
            return null;

        return resolved;
    }

    /// <summary>
    /// The full reference set of a relationship: both single endpoints
    /// plus every member of <paramref name="sourceUnionUris"/> and
    /// <paramref name="targetUnionUris"/> (each side may be a union,
    /// independent of the other).
    /// </summary>
    private static IEnumerable<string?> EndpointReferences(
        string? sourceUri,
        string? targetUri,
        IReadOnlyList<string>? sourceUnionUris,
        IReadOnlyList<string>? targetUnionUris)
    {
        yield return sourceUri;
        yield return targetUri;
        if (sourceUnionUris is not null)
            foreach (var u in sourceUnionUris) yield return u;
        if (targetUnionUris is not null)
            foreach (var u in targetUnionUris) yield return u;
    }

    private static string? ResolveEndpoint(
        IOntologyStore ontology, string scope, string? endpointRef,
        IReadOnlyList<string> nodeUris, Func<string, bool> classExists)
    {
        // A blank ref passes through as empty, unresolved.
        if (endpointRef == null)
            return null;
        // Null means the field was not supplied and is left for the store to interpret; whitespace
        // becomes an empty string instead of going through URI resolution.
        if (string.IsNullOrWhiteSpace(endpointRef))
            return string.Empty;

        return UrnHelper.ResolveEndpointUri(scope, endpointRef, ontology.NodeTypeExists,
            nodeUris, classExists);
    }

    /// <summary>
    /// Resolves a list of union-member URI-or-short-name refs into URIs,
    /// applying the same <c>ResolveEndpointUri</c> rules the single-endpoint
    /// path uses for each member. Returns <c>null</c> when the input list
    /// itself is null (single arity); returns an empty list when the input
    /// is empty.
    /// </summary>
    private static IReadOnlyList<string>? ResolveEndpointUnion(
        IReadOnlyList<string>? memberRefs, string scope, IOntologyStore ontology,
        IReadOnlyList<string> nodeUris, Func<string, bool> classExists)
    {
        if (memberRefs is null) return null;
        // An empty list stays distinct from null, so a caller can send an empty union on purpose
        // and it is not read as single arity.
        if (memberRefs.Count == 0) return [];
        return memberRefs
            .Select(memberRef => UrnHelper.ResolveEndpointUri(
                scope, memberRef, ontology.NodeTypeExists, nodeUris, classExists))
            .ToList();
    }

    public static Result Remove(IOntologyStore ontology, string scope, string name)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        // Removing an unknown name reports not-found instead of succeeding silently.
        if (!ontology.RelationshipExists(uri))
            return Result.Failure(Error.EntityNotFound("Relationship", name));
        ontology.RemoveRelationship(uri);
        return Result.Success();
    }
}
