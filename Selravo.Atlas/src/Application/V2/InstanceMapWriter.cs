/*
 * Validates and applies create, update and remove of instance maps against an instance map store,
 * consulting the ontology store only to refuse abstract types. Each method runs its checks first
 * and returns a failed Result before any store mutation, then makes one store call and returns the
 * affected value. Create needs its target file to exist already, so CreateFile must run before the
 * first Create into a new file. Update and Remove take no file name and find the file by the map
 * id.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Shared create/update/remove logic for instance maps, DTO→internal mapping
/// in one place for REST and MCP front ends. Authorization and the atomic
/// scope-local multi-file commit (ADR-060 §11) are the callers' concern.
/// </summary>
internal static class InstanceMapWriter
{
    /// <summary>Creates a new (empty) instance map file; returns its path.</summary>
    public static Result<string> CreateFile(IInstanceMapStore instanceMaps, string fileName)
    {
        // An existing file name returns a failure rather than a no-op, so callers can tell whether
        // a file was made.
        if (instanceMaps.FileExists(fileName))
            return Result.Failure<string>(new Error(
                "InstanceMapFile.AlreadyExists",
                $"Instance map file '{fileName}' already exists",
                ErrorType.AlreadyExists));

        instanceMaps.CreateFile(fileName);
        return Result.Success(fileName);
    }

    public static Result<InstanceMapDefinition> Create(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        string fileName,
        AddInstanceMapRequest request)
    {
        if (!instanceMaps.FileExists(fileName))
            return Result.Failure<InstanceMapDefinition>(new Error(
                "InstanceMapFile.NotFound",
                $"Instance map file '{fileName}' not found",
                ErrorType.NotFound));

        // This id check takes no file name, so the duplicate check is not limited to fileName.
        if (instanceMaps.InstanceMapExists(request.Id))
            return Result.Failure<InstanceMapDefinition>(new Error(
                "InstanceMap.AlreadyExists",
                $"Instance map '{request.Id}' already exists",
                ErrorType.AlreadyExists));

        // A null or empty Type skips the abstract check entirely, so a map without a type is
        // accepted.
        var reject = RejectAbstractType(ontology, request.Type);
        if (reject is not null) return reject;

        var map = new InstanceMapDefinition(
            request.Id,
            request.Name,
            request.Type,
            request.InstanceId,
            request.Label,
            request.Description,
            request.Sources,
            request.Map,
            request.Properties,
            request.Source,
            request.Target);

        instanceMaps.AddInstanceMap(fileName, map);
        return Result.Success(map);
    }

    public static Result<InstanceMapDefinition> Update(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        string id,
        UpdateInstanceMapApiRequest update)
    {
        var file = instanceMaps.FindFileContaining(id);
        if (file is null)
            return Result.Failure<InstanceMapDefinition>(Error.EntityNotFound("InstanceMap", id));

        var reject = RejectAbstractType(ontology, update.Type);
        if (reject is not null) return reject;

        // A null or empty Clear list becomes null, and a non-empty one becomes a case-insensitive
        // set, so for example ["Label", "label"] collapses to one entry.
        var internalUpdate = new UpdateInstanceMapRequest(
            update.Name, update.Description, update.Type, update.InstanceId,
            update.Sources, update.Map, update.Properties,
            update.Clear is { Count: > 0 }
                ? new HashSet<string>(update.Clear, StringComparer.OrdinalIgnoreCase)
                : null,
            update.Label, update.Source, update.Target);

        // The file was found, but a false result here is still reported as not found.
        if (!instanceMaps.UpdateInstanceMap(file, id, internalUpdate))
            return Result.Failure<InstanceMapDefinition>(Error.EntityNotFound("InstanceMap", id));

        // Re-reads the map after the update, so the result reflects the stored state rather than
        // the request.
        return Result.Success(instanceMaps.GetInstanceMap(file, id));
    }

    private static Result<InstanceMapDefinition>? RejectAbstractType(IOntologyStore ontology, string? typeUri)
    {
        if (string.IsNullOrEmpty(typeUri)) return null;

        // A node type is checked first, and the relationship lookup runs only when no node type
        // has this URI. A URI unknown to both gives false, so unknown types are not rejected here.
        var type = ontology.GetNodeType(typeUri);
        var isAbstract = type is not null
            ? type.IsAbstract
            : ontology.GetRelationship(typeUri)?.IsAbstract == true;

        return isAbstract
            ? Result.Failure<InstanceMapDefinition>(new Error(
                "InstanceMap.AbstractType",
                $"Cannot instantiate '{typeUri}' — it is marked abstract (derivation-only). " +
                "Use a concrete subtype instead, or unmark the type as abstract.",
                ErrorType.Conflict))
            : null;
    }

    public static Result<string> Remove(IInstanceMapStore instanceMaps, string id)
    {
        var file = instanceMaps.FindFileContaining(id);
        if (file is null)
            return Result.Failure<string>(Error.EntityNotFound("InstanceMap", id));

        // The store call's outcome is not checked, and success returns the id that was passed in.
        instanceMaps.RemoveInstanceMap(file, id);
        return Result.Success(id);
    }
}
