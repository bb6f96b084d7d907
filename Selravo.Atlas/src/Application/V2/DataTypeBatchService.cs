/*
 * Validates and applies data type writes to an IOntologyStore within one scope. Create, Update and
 * Remove each return a Result, the per-item shape BatchWriter.Apply takes. Create and Update share
 * ResolveFields, which turns field names into existing property URIs and marks at most one
 * time-axis field. Both then write through AddCompoundType and read the type back to confirm it.
 * Remove refuses while any dependent still references the type.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Pairs the target data type name with its update payload; the batch commit message reads Name.
/// </summary>
public record DataTypeUpdateItem(string Name, UpdateDataTypeApiRequest Update);

// Data Types: create, update and delete within a Scope.
internal static class DataTypeWriter
{
    public static Result<CompoundPropertyType> Create(IOntologyStore ontology, string scope, AddDataTypeRequest request)
    {
        var naming = LocalNameRule.CheckNewName(request.Name, "Data Type", "DataType");
        if (naming != null) return Result.Failure<CompoundPropertyType>(naming);

        // The URI comes from scope and name, so the same name in another scope is a different data
        // type.
        var uri = UrnHelper.BuildUri(scope, request.Name);
        // Two checks run before creation: any other kind already holding this key, then an
        // existing data type with the same URI.
        var collision = KeyCollisionGuard.CrossKind(ontology, uri, "Data Type", "DataType", "create");
        if (collision != null) return Result.Failure<CompoundPropertyType>(collision);
        if (ontology.NodeTypeExists(uri))
            return Result.Failure<CompoundPropertyType>(new Error("DataType.AlreadyExists", $"Data Type '{request.Name}' already exists", ErrorType.Conflict));

        var fields = ResolveFields(ontology, scope, request.Fields, request.TimeAxisField);
        if (fields.IsFailure)
            return Result.Failure<CompoundPropertyType>(fields.Error);

        var definition = new DataTypeDefinition(uri, request.Label, request.Comment, fields.Value);
        ontology.AddCompoundType(definition);

        // The stored type is read back, and a missing result becomes a DataType.NotCreated failure
        // instead of a success.
        var created = ontology.GetCompoundType(uri);
        return created is not null
            ? Result.Success(created)
            : Result.Failure<CompoundPropertyType>(new Error("DataType.NotCreated", $"Data Type '{request.Name}' was not created", ErrorType.Failure));
    }

    public static Result<CompoundPropertyType> Update(IOntologyStore ontology, string scope, string name, UpdateDataTypeApiRequest update)
    {
        // Update needs an existing type but skips the naming and collision checks, since the name
        // already exists.
        var uri = UrnHelper.BuildUri(scope, name);
        if (ontology.GetCompoundType(uri) == null)
            return Result.Failure<CompoundPropertyType>(Error.EntityNotFound("DataType", name));

        var fields = ResolveFields(ontology, scope, update.Fields, update.TimeAxisField);
        if (fields.IsFailure)
            return Result.Failure<CompoundPropertyType>(fields.Error);

        // Label, comment and the whole field list come from the request and are written through
        // the same AddCompoundType call as Create.
        var definition = new DataTypeDefinition(uri, update.Label, update.Comment, fields.Value);
        ontology.AddCompoundType(definition);

        var updated = ontology.GetCompoundType(uri);
        return updated is not null
            ? Result.Success(updated)
            : Result.Failure<CompoundPropertyType>(new Error("DataType.NotUpdated", $"Data Type '{name}' was not updated", ErrorType.Failure));
    }

    public static Result<string> Remove(IOntologyStore ontology, string scope, string name)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        if (ontology.GetCompoundType(uri) == null)
            return Result.Failure<string>(Error.EntityNotFound("DataType", name));

        // Each dependent's local name fills both name slots of DependentRef. Any dependent at all
        // blocks the removal, and the whole list goes back in the error.
        var dependents = ontology.GetCompoundTypeDependents(uri)
            .Select(d => {
                var local = Selravo.Atlas.Infrastructure.Persistence.UrnHelper.ExtractLocalName(d.Uri);
                return new Selravo.Atlas.Presentation.API.DTOs.DependentRef(local, local, d.Kind, d.ReferenceType);
            })
            .ToList();
        if (dependents.Count > 0)
            return Result.Failure<string>(new DataTypeDeleteBlockedError(name, dependents));

        ontology.RemoveCompoundType(uri);
        return Result.Success(name);
    }

    private static Result<List<DataTypeField>> ResolveFields(
        IOntologyStore ontology,
        string scope,
        IReadOnlyList<string> fieldNames,
        string? timeAxisField)
    {
        // Property URIs are listed once here and reused to resolve the time axis and every field
        // name.
        var allPropertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();
        var timeAxisUri = string.IsNullOrWhiteSpace(timeAxisField)
            ? null
            : UrnHelper.ResolveToExistingUri(scope, timeAxisField, ontology.PropertyExists, allPropertyUris);

        var fields = new List<DataTypeField>(fieldNames.Count);
        string? resolvedTimeAxis = null;
        foreach (var name in fieldNames)
        {
            var uri = UrnHelper.ResolveToExistingUri(scope, name, ontology.PropertyExists, allPropertyUris);
            // A name counts only if it resolves to a non-empty URI that PropertyExists also
            // confirms; the first unknown name fails the whole list.
            if (string.IsNullOrEmpty(uri) || !ontology.PropertyExists(uri))
                return Result.Failure<List<DataTypeField>>(new Error("DataType.UnknownField", $"Field '{name}' does not resolve to an existing Property", ErrorType.Validation));

            // Only the first field matching the time-axis URI is flagged. If "ts" appears twice,
            // the second copy is stored with false.
            var isTimeAxis = timeAxisUri != null
                && resolvedTimeAxis == null
                && string.Equals(uri, timeAxisUri, StringComparison.Ordinal);
            if (isTimeAxis)
                resolvedTimeAxis = uri;
            fields.Add(new DataTypeField(uri, isTimeAxis));
        }

        // An empty field list succeeds unless a time axis was named. A time-axis name that
        // resolves to no URI, or to one not among the fields, leaves resolvedTimeAxis null and
        // fails here.
        if (!string.IsNullOrWhiteSpace(timeAxisField) && resolvedTimeAxis == null)
            return Result.Failure<List<DataTypeField>>(new Error("DataType.UnknownTimeAxisField", $"Time axis field '{timeAxisField}' is not one of the Data Type's fields", ErrorType.Validation));

        if (resolvedTimeAxis != null && !IsDateTimeProperty(ontology, resolvedTimeAxis))
            return Result.Failure<List<DataTypeField>>(new Error("DataType.TimeAxisNotDateTime", $"Time axis field '{timeAxisField}' must be a dateTime property", ErrorType.Validation));

        return Result.Success(fields);
    }

    private static bool IsDateTimeProperty(IOntologyStore ontology, string propertyUri)
    {
        // Both the prefixed form "xsd:dateTime" and any range ending in "XMLSchema#dateTime"
        // count. A missing property or range returns false.
        var range = ontology.GetProperty(propertyUri)?.Range;
        return range is not null
            && (range == "xsd:dateTime" || range.EndsWith("XMLSchema#dateTime", StringComparison.Ordinal));
    }
}

/// <summary>Conflict raised when a Data Type still has dependents. Carries the dependents that block the delete.</summary>
public sealed record DataTypeDeleteBlockedError(string Name, IReadOnlyList<Selravo.Atlas.Presentation.API.DTOs.DependentRef> Dependents)
    : Error("DataType.DeleteBlocked", $"Data Type '{Name}' still has {Dependents.Count} dependents", ErrorType.Conflict);
