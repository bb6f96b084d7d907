using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Shared write logic for V2 enumeration types — create / update / remove.
/// The verb-oriented V2 handlers and the V2 BATCH handlers both route here
/// (including a batch of one) so per-item behaviour stays byte-identical.
/// </summary>
internal static class EnumTypeWriter
{
    const string Xsd = "http://www.w3.org/2001/XMLSchema#";

    /// <summary>
    /// Create an enumeration type. A name already used by an Entity Type in
    /// the scope is a conflict.
    /// </summary>
    public static Result<EnumerationType> Create(
        IOntologyStore ontology, string scope, AddEnumTypeRequest request)
    {
        var error = LocalNameRule.CheckNewName(request.Name, "Enumeration Type", "EnumType");
        if (error is not null)
            return Result.Failure<EnumerationType>(error);

        var uri = UrnHelper.BuildUri(scope, request.Name);
        var crossKind = KeyCollisionGuard.CrossKind(ontology, uri,
            creatingKind: "Enumeration Type", errorPrefix: "EnumType", verb: "create");
        if (crossKind is not null)
            return Result.Failure<EnumerationType>(crossKind);

        // Uses the node-type lookup, so any node type at this URI, including an Entity Type,
        // blocks the create.
        if (ontology.NodeTypeExists(uri))
            return Result.Failure<EnumerationType>(new Error(
                "EnumType.AlreadyExists",
                $"Enumeration Type '{request.Name}' already exists",
                ErrorType.Conflict));

        return Emit(ontology, uri, request.Name, request.Label, request.Comment,
            request.KeyType, request.Members, failureSuffix: "NotCreated", failureVerb: "created");
    }

    /// <summary>
    /// Update the enum type named by the route (name fixed); the definition
    /// is rewritten from the body's label, comment, key type and members.
    /// </summary>
    public static Result<EnumerationType> Update(
        IOntologyStore ontology, string scope, string name, UpdateEnumTypeApiRequest update)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        // Update never creates: the enum must already exist under the route name.
        if (ontology.GetEnumType(uri) is null)
            return Result.Failure<EnumerationType>(Error.EntityNotFound("EnumType", name));

        return Emit(ontology, uri, name, update.Label, update.Comment,
            update.KeyType, update.Members, failureSuffix: "NotUpdated", failureVerb: "updated");
    }

    /// <summary>
    /// Delete an enumeration type: removed only when nothing references it;
    /// otherwise <see cref="EnumTypeDeleteBlockedError"/> naming what points at it.
    /// </summary>
    public static Result<string> Remove(IOntologyStore ontology, string scope, string name)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        if (ontology.GetEnumType(uri) is null)
            return Result.Failure<string>(Error.EntityNotFound("EnumType", name));

        // Each dependent is reported by its local name, used for both of the two name slots of
        // DependentRef.
        var dependents = ontology.GetEnumTypeDependents(uri)
            .Select(d =>
            {
                var local = UrnHelper.ExtractLocalName(d.Uri);
                return new DependentRef(local, local, d.Kind, d.ReferenceType);
            })
            .ToList();
        // Any dependent blocks the delete; nothing is removed in that case.
        if (dependents.Count > 0)
            return Result.Failure<string>(
                new EnumTypeDeleteBlockedError(name, dependents));

        ontology.RemoveEnumType(uri);
        return Result.Success(name);
    }

    private static Result<EnumerationType> Emit(
        IOntologyStore ontology, string uri, string name, string label,
        string comment, string keyType, IReadOnlyList<EnumMemberRequest>? members,
        string failureSuffix, string failureVerb)
    {
        // Null members become an empty member list, not an error.
        var enumerated = (members ?? Array.Empty<EnumMemberRequest>())
            .Select(m => new EnumMember(m.Key, m.Name, m.Label))
            .ToList();

        var definition = new EnumTypeDefinition(
            Uri: uri,
            Label: label,
            Comment: comment,
            KeyType: NormaliseKeyType(keyType),
            Members: enumerated);

        // Invariant violations throw InvalidOperationException from the store;
        // surface them as a validation error carrying the store's message.
        try
        {
            // The same store call serves create and update; an update rewrites the whole
            // definition from the body.
            ontology.AddEnumType(definition);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<EnumerationType>(
                new Error("EnumType.Invalid", ex.Message, ErrorType.Validation));
        }

        // Read back so the caller gets the stored form; a missing result is reported as a Failure
        // using the create or update wording.
        var stored = ontology.GetEnumType(uri);
        if (stored is null)
            return Result.Failure<EnumerationType>(new Error(
                $"EnumType.{failureSuffix}", $"Enumeration Type '{name}' was not {failureVerb}",
                ErrorType.Failure));

        return Result.Success(stored);
    }

    /// <summary>
    /// Public API accepts a bare XSD short form (`integer`/`long`/`float`/
    /// `double`/`boolean`/`string`), expanded to the full XSD URI; any other
    /// value is passed on trimmed.
    /// </summary>
    static string NormaliseKeyType(string keyType)
    {
        // A null key type becomes an empty string. Only the exact lowercase short forms expand,
        // e.g. "long" → the XSD namespace followed by "long", while "Long" passes through as is.
        var trimmed = (keyType ?? string.Empty).Trim();
        return trimmed switch
        {
            "integer" or "long" or "float" or "double" or "boolean" or "string" => Xsd + trimmed,
            _ => trimmed
        };
    }
}
