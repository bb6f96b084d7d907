using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Shared write logic for Entity Types (user-facing name of the ontology "Node" entity — URIs stay `urn:…:Node:…`) —
/// create (with inline property attachments), update, delete — plus
/// property attach/detach. Single endpoints and batch endpoints both route
/// here (including a batch of one) so per-item behaviour stays
/// byte-identical.
/// Detach / set-attachments replacement only edits the property↔Node attachment
/// edges — Node-to-Node model edges are left as they are.
/// </summary>
internal static class EntityTypeWriter
{
    /// <summary>
    /// Create an Entity Type, attaching the named Properties. Single-entity
    /// collision failures carry their status; a name collision is a 409.
    /// </summary>
    public static Result<NodeDefinition> CreateWithAttachments(
        IOntologyStore ontology, string scope, AddEntityTypeRequest request)
    {
        // Reject a bad local name before any URI is built or the store is touched, so no later
        // check ever sees an invalid name.
        var error = LocalNameRule.CheckNewName(request.Name, "Entity Type", "Node");
        if (error is not null)
            return Result.Failure<NodeDefinition>(error);

        var uri = UrnHelper.BuildUri(scope, request.Name);
        // A key already held by a different kind of definition fails here with its own status,
        // ahead of the same-kind 409 below.
        var crossKind = KeyCollisionGuard.CrossKind(ontology, uri,
            creatingKind: "Type", errorPrefix: "Node", verb: "create");
        if (crossKind is not null)
            return Result.Failure<NodeDefinition>(crossKind);

        // Same-kind name clash is a Conflict (409), not a validation error.
        if (ontology.NodeTypeExists(uri))
            return Result.Failure<NodeDefinition>(new Error(
                "Node.AlreadyExists",
                $"Entity type '{request.Name}' already exists",
                ErrorType.Conflict));

        // Null means no base type; a blank string becomes `NodeBase`, so callers can tell
        // "omitted" from "cleared to default".
        var parentUri = ResolveBaseType(ontology, scope, request.ParentType);

        // The parent must be checked against the scope before the cycle walk, which assumes the
        // parent is a reachable type.
        var descendantError = CrossLibraryReferenceGuard.Check(ontology, scope, parentUri, "Parent type");
        if (descendantError is not null)
            return Result.Failure<NodeDefinition>(descendantError);

        // On create the new URI has no descendants yet, so this only catches a parent equal to the
        // type itself.
        var cycle = BaseTypeCycle(ontology, uri, parentUri);
        if (cycle is not null)
            return Result.Failure<NodeDefinition>(cycle);

        var entity = new NodeDefinition(
            Uri: uri,
            Label: request.Label,
            Comment: request.Comment,
            ParentType: parentUri,
            Properties: [],
            SourceLibrary: null,
            Kind: NodeKind.Entity,
            IsAbstract: request.IsAbstract);

        // The type must be stored before properties attach and pins are written, because both read
        // it back by URI. A later failure returns early without removing the type just added.
        ontology.AddNodeType(entity);

        var result = AttachProperties(ontology, scope, uri, request.Properties);
        if (result.IsFailure)
            return Result.Failure<NodeDefinition>(result.Error);

        // Pins are written only when the body carries at least one map; otherwise the new type has
        // none.
        if (request.PropertyPins is not null || request.PropertyEnumPins is not null)
        {
            var pinResult = WritePins(
                ontology, scope, uri, request.PropertyPins, request.PropertyEnumPins);
            if (pinResult.IsFailure)
                return Result.Failure<NodeDefinition>(pinResult.Error);
        }

        return Result.Success(ontology.GetNodeType(uri)!);
    }

    /// <summary>
    /// Update an Entity Type. The <paramref name="update"/> body is the
    /// single-update endpoint's request; an absent property
    /// list leaves the current attachment set untouched.
    /// </summary>
    public static Result<NodeDefinition> Update(
        IOntologyStore ontology, string scope, string name, UpdateNodeApiRequest update)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        var crossKind = KeyCollisionGuard.CrossKind(ontology, uri,
            creatingKind: "Type", errorPrefix: "Node", verb: "update");
        if (crossKind is not null)
            return Result.Failure<NodeDefinition>(crossKind);

        // Unlike create, a null ParentType here is passed into the update request as a null
        // BaseType.
        var parentUri = ResolveBaseType(ontology, scope, update.ParentType);

        var descendantError = CrossLibraryReferenceGuard.Check(ontology, scope, parentUri, "Parent type");
        if (descendantError is not null)
            return Result.Failure<NodeDefinition>(descendantError);

        // Walk the existing hierarchy: a parent that already derives from this type would close a
        // loop.
        var cycle = BaseTypeCycle(ontology, uri, parentUri);
        if (cycle is not null)
            return Result.Failure<NodeDefinition>(cycle);

        var updateRequest = new UpdateNodeRequest(
            Label: update.Label,
            Comment: update.Comment,
            ParentType: parentUri,
            IsAbstract: update.IsAbstract);

        // Not-found is detected only after the guards above, so a cross-kind collision still wins
        // over a missing type.
        if (!ontology.UpdateNodeType(uri, updateRequest))
            return Result.Failure<NodeDefinition>(Error.EntityNotFound("Node", name));

        // Null keeps the current attachments; an empty list detaches them all.
        if (update.Properties is not null)
        {
            var attach = ReplaceAttachments(ontology, scope, uri, update.Properties);
            if (attach.IsFailure)
                return Result.Failure<NodeDefinition>(attach.Error);
        }

        // Pins are rewritten only when the body carries either map; when only
        // enum pins are present, the plain pins are replaced by an empty map.
        if (update.PropertyPins is not null || update.PropertyEnumPins is not null)
        {
            // Attachments are replaced first so the pin check below sees the new supported set.
            var pinResult = WritePins(
                ontology, scope, uri,
                update.PropertyPins ?? new Dictionary<string, IReadOnlyDictionary<string, string>>(),
                update.PropertyEnumPins);
            if (pinResult.IsFailure)
                return Result.Failure<NodeDefinition>(pinResult.Error);
        }

        return Result.Success(ontology.GetNodeType(uri)!);
    }

    /// <summary>Delete an Entity Type (idempotent not-found at the caller).</summary>
    public static Result Remove(IOntologyStore ontology, string scope, string name)
    {
        var target = UrnHelper.BuildUri(scope, name);
        var crossKind = KeyCollisionGuard.CrossKind(ontology, target,
            creatingKind: "Type", errorPrefix: "Node", verb: "delete");
        if (crossKind is not null)
            return Result.Failure(crossKind);

        // Existence is checked here so a missing type reports not-found instead of silently
        // succeeding.
        if (!ontology.NodeTypeExists(target))
            return Result.Failure(Error.EntityNotFound("Node", name));

        ontology.RemoveNodeType(target);
        return Result.Success();
    }

    /// <summary>
    /// Replace a type's attached Properties with the named set; shared by
    /// the property-attachment endpoints and entity-type update's
    /// set-attachments semantics.
    /// </summary>
    public static Result ReplaceAttachments(
        IOntologyStore ontology, string scope, string classUri,
        IReadOnlyList<string> propertyRefs)
    {
        var resolved = ResolvePropertyRefs(ontology, scope, propertyRefs);
        if (resolved.IsFailure)
            return Result.Failure(resolved.Error);

        // Resolution fails as a whole before anything is written, so a bad reference leaves
        // attachments unchanged.
        ontology.SetClassAttachments(classUri, resolved.Value!);
        return Result.Success();
    }

    /// <summary>Base type ref → URN; null stays null, blank defaults to `NodeBase`.</summary>
    private static string? ResolveBaseType(IOntologyStore ontology, string scope, string? baseType)
    {
        if (baseType is null)
            return null;
        if (string.IsNullOrWhiteSpace(baseType))
            return "urn:atlas:vocab:NodeBase";
        // Returns null when the reference matches no existing type.
        return UrnHelper.ResolveToExistingUri(scope, baseType, ontology.NodeTypeExists,
            ontology.GetNodeTypes().Select(n => n.Uri));
    }

    /// <summary>
    /// Reject a Type re-parenting that would create a cycle:
    /// the Base type must not be the Type itself and must not be one of
    /// the Type's own descendants.
    /// </summary>
    private static Error? BaseTypeCycle(IOntologyStore ontology, string typeUri, string? parentUri)
    {
        if (parentUri is null)
            return null;
        var walker = new SubClassOfWalker(ontology);
        // True both when the parent equals the type and when it is a descendant; the message below
        // tells the two cases apart.
        if (!walker.IsSubClassOf(parentUri, typeUri))
            return null;
        var subject = UrnHelper.ExtractLocalName(typeUri);
        return new Error("EntityType.BaseTypeCycle",
            parentUri == typeUri
                ? $"Entity type '{subject}' cannot be its own Base type."
                : $"Entity type '{UrnHelper.ExtractLocalName(parentUri)}' is derived from " +
                  $"'{subject}', so it cannot be the Base type of '{subject}'.",
            ErrorType.Validation);
    }

    /// <summary>
    /// Replace the Entity Type's stored property pins and enum pins
    /// wholesale. The supported-set check uses the type's attached
    /// properties plus the ancestor chain's properties.
    /// </summary>
    private static Result WritePins(
        IOntologyStore ontology, string scope, string classUri,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? pins,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? enumPins)
    {
        // Read after attachments are replaced, so the supported set reflects the current request.
        // A type missing from the store yields an empty set.
        var supported = (ontology.GetNodeType(classUri)?.Properties
                ?? Array.Empty<PropertyDefinition>())
            .Select(p => p.Uri)
            .ToList();

        var ancestorProperties = TypePinWriter.Ancestors(ontology, classUri);

        var built = TypePinWriter.Build(
            ontology, scope, classUri, TypePinWriter.Surface.EntityType,
            supported, ancestorProperties, pins, enumPins);
        if (built.IsFailure)
            return Result.Failure(built.Error);

        // The store signals pin invariant breaches by throwing; they are turned into a Validation
        // failure rather than left to escape.
        try
        {
            ontology.SetPropertyPins(classUri, built.Value!);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure(new Error(
                "EntityType.InvalidPin", ex.Message, ErrorType.Validation));
        }

        return Result.Success();
    }

    private static Result AttachProperties(
        IOntologyStore ontology, string scope, string nodeUri,
        IReadOnlyList<string>? propertyRefs)
    {
        // Null and empty both mean nothing to attach, and resolution is skipped.
        if (propertyRefs is null || propertyRefs.Count == 0)
            return Result.Success();
        var resolved = ResolvePropertyRefs(ontology, scope, propertyRefs);
        if (resolved.IsFailure)
            return Result.Failure(resolved.Error);
        foreach (var uri in resolved.Value!)
            ontology.AttachPropertyToClass(nodeUri, uri);
        return Result.Success();
    }

    /// <summary>
    /// Resolve Property references to URIs — local name, or a full / prefixed
    /// URI — via <see cref="UrnHelper.ResolveToExistingUri"/>, then verify the
    /// Property exists. An unresolvable reference yields
    /// `EntityType.PropertyNotFound`. Blank references are skipped and
    /// duplicates are dropped (preserving first occurrence).
    /// </summary>
    private static Result<List<string>> ResolvePropertyRefs(
        IOntologyStore ontology, string scope, IReadOnlyList<string> propertyRefs)
    {
        // The property URI list is taken once up front and reused to resolve every reference.
        var propertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();
        var resolved = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var propertyRef in propertyRefs)
        {
            if (string.IsNullOrWhiteSpace(propertyRef)) continue;
            var propertyUri = UrnHelper.ResolveToExistingUri(
                scope, propertyRef, ontology.PropertyExists, propertyUris);
            // The first unresolvable reference aborts the whole list, and no partial result is
            // returned.
            if (propertyUri is null || ontology.GetProperty(propertyUri) is null)
                return Result.Failure<List<string>>(new Error(
                    "EntityType.PropertyNotFound",
                    $"Cannot attach property '{propertyRef}' — no such property in scope.",
                    ErrorType.Validation));
            // Ordinal comparison: references that resolve to the same URI collapse to its first
            // position.
            if (seen.Add(propertyUri))
                resolved.Add(propertyUri);
        }
        return Result.Success(resolved);
    }
}
