using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Shared attach/detach of a property to/from an entity type (ADR-060 §5) —
/// resolution, validation, and the ontology mutation in one place for the REST
/// and MCP front ends. The save-scope guard, property re-upsert, and commit stay
/// the callers' concern.
/// </summary>
internal static class PropertyAttachmentWriter
{
    /// <summary>
    /// Attaches a property to an entity type; returns the updated type
    /// definition. <paramref name="scope"/> is the URN scope (the target
    /// domain).
    /// </summary>
    public static Result<NodeDefinition> Attach(
        IOntologyStore ontology, string scope, string entityType, string propertyName)
    {
        // The type must already exist; attaching never creates a type implicitly.
        var typeUri = ResolveExistingType(ontology, scope, entityType);
        if (typeUri is null)
            return Result.Failure<NodeDefinition>(Error.EntityNotFound("Entity type", entityType));

        // The scope check runs before property resolution, so an imported type reports
        // not-writable even when the property name is also bad.
        if (ontology.IsSubjectOutsideSaveScope(typeUri))
            return Result.Failure<NodeDefinition>(TypeNotWritable(entityType, typeUri));

        var propertyUri = ResolveProperty(ontology, scope, propertyName);
        // Resolution can return a URI that is not a stored property, so existence is checked
        // again.
        if (propertyUri is null || ontology.GetProperty(propertyUri) is null)
            return Result.Failure<NodeDefinition>(Error.EntityNotFound("Property", propertyName));

        ontology.AttachPropertyToClass(typeUri, propertyUri);
        // The type was verified to exist above, so the read-back is not null.
        return Result.Success(ontology.GetNodeType(typeUri)!);
    }

    /// <summary>Detaches a property from an entity type (declared attachment only).</summary>
    public static Result<NodeDefinition> Detach(
        IOntologyStore ontology, string scope, string entityType, string propertyName)
    {
        var typeUri = ResolveExistingType(ontology, scope, entityType);
        if (typeUri is null)
            return Result.Failure<NodeDefinition>(Error.EntityNotFound("Entity type", entityType));

        if (ontology.IsSubjectOutsideSaveScope(typeUri))
            return Result.Failure<NodeDefinition>(TypeNotWritable(entityType, typeUri));

        // If the property no longer exists, the name is still mapped to a URI so that a dangling
        // attachment can be detached.
        var propertyUri = ResolveProperty(ontology, scope, propertyName)
                          ?? UrnHelper.ResolveToUri(scope, propertyName);
        // Only declared attachments count; a property reached through inheritance is reported as
        // not found.
        var declared = ontology.GetDeclaredAttachmentTargets(typeUri);
        if (propertyUri is null || !declared.Contains(propertyUri))
            return Result.Failure<NodeDefinition>(Error.EntityNotFound("Attached property", propertyName));

        ontology.DetachPropertyFromClass(typeUri, propertyUri);
        return Result.Success(ontology.GetNodeType(typeUri)!);
    }

    private static Error TypeNotWritable(string entityType, string typeUri)
        => new(
            "EntityType.NotWritableInScope",
            $"Entity type '{entityType}' is declared by an import ('{typeUri}') and cannot be " +
            "modified from this scope. Attach properties to it from its declaring library instead.",
            ErrorType.Conflict);

    private static string? ResolveProperty(IOntologyStore ontology, string scope, string name)
        => UrnHelper.ResolveToExistingUri(
            scope, name, ontology.PropertyExists, ontology.GetProperties().Select(p => p.Uri));

    private static string? ResolveExistingType(IOntologyStore ontology, string scope, string name)
    {
        var uri = UrnHelper.ResolveToExistingUri(
            scope, name, ontology.NodeTypeExists, ontology.GetNodeTypes().Select(n => n.Uri));
        // Resolution may fall back to a URI built from the name, so the result is kept only if a
        // node type really holds it.
        return uri is not null && ontology.NodeTypeExists(uri) ? uri : null;
    }
}
