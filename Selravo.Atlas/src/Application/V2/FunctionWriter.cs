/*
 * Applies function creates, updates and removals to an ontology store, returning a Result that
 * holds either the stored definition (or removed name) or the first error found. Create and Update
 * share the same order: a cheap shape check on the URI fields, then FunctionSaveValidator, then
 * the store write, then a read back from the store. Update and Remove pass the old parameter
 * predicates to RemoveUnusedInputProperties only after the store write, so that cleanup sees the
 * new state. Remove asks FunctionDependents for blockers first and refuses while any exist.
 */
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.V2.Domains.Functions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// The one path that applies a function write. Handlers and batch item
/// helpers both route here, so validation and domain checks run once per
/// function regardless of entry point.
/// </summary>
internal static class FunctionWriter
{
    /// <summary>
    /// Each check returns on its first failure, in the order shape, save validation, name rule,
    /// then cross-kind key collision, so a request failing several checks reports only the
    /// earliest.
    /// </summary>
    public static Result<FunctionDefinition> Create(
        IOntologyStore ontology,
        string scope,
        AddFunctionRequest request)
    {
        Error? shape = CheckRequestShape(request.Library, request.Parameters, request.Output);
        if (shape is not null) return Result.Failure<FunctionDefinition>(shape);

        var uri = UrnHelper.BuildUri(scope, request.Name);
        Selravo.Atlas.Infrastructure.Persistence.Validation.ValidationResult validation =
            Selravo.Atlas.Application.V2.Domains.Functions.FunctionSaveValidator.Validate(
                ontology, uri, request.Name, request.Parameters, request.Output, request.Implementation, request.Anchor, false);
        if (validation.HasErrors)
            return Result.Failure<FunctionDefinition>(new FunctionValidationError(validation));

        Error? nameError = LocalNameRule.CheckNewName(request.Name, "Function", "Function");
        if (nameError is not null) return Result.Failure<FunctionDefinition>(nameError);

        Error? collision = KeyCollisionGuard.CrossKind(ontology, uri, "Function", "Function", "create");
        if (collision is not null) return Result.Failure<FunctionDefinition>(collision);

        // NormalizeAnchor stores an anchor with no inputs as null, so an empty anchor never
        // reaches the store.
        var function = new FunctionDefinition(
            uri,
            request.Label,
            request.Comment,
            request.Library,
            request.Parameters,
            request.Output,
            request.Implementation,
            NormalizeAnchor(request.Anchor),
            null);

        ontology.AddFunction(function);
        // The function is read back rather than returned from the request, so a store that
        // silently drops the add yields an Unexpected error instead of a false success.
        FunctionDefinition? created = ontology.GetFunction(uri);
        return created is null
            ? Result.Failure<FunctionDefinition>(new Error(
                "Function.NotCreated",
                $"Function '{request.Name}' was not created",
                ErrorType.Unexpected))
            : Result.Success(created);
    }

    public static Result<FunctionDefinition> Update(
        IOntologyStore ontology,
        string scope,
        string name,
        UpdateFunctionRequest update)
    {
        Error? shape = CheckRequestShape(update.Library, update.Parameters, update.Output);
        if (shape is not null) return Result.Failure<FunctionDefinition>(shape);

        var uri = UrnHelper.BuildUri(scope, name);
        FunctionDefinition? existing = ontology.GetFunction(uri);
        if (existing is null) return Result.Failure<FunctionDefinition>(Error.EntityNotFound("Function", name));

        // Null update fields fall back to the existing values, so validation judges the merged
        // function even though the raw update is what goes to the store below.
        var parameters = update.Parameters ?? existing.Parameters;
        var output = update.Output ?? existing.Output;
        var implementation = update.Implementation ?? existing.Implementation;
        // An anchor with inputs, say [a], replaces the old one; an anchor whose Inputs list is
        // empty clears it to null; no anchor keeps the existing one. An anchor whose Inputs is
        // null also passes the first test and is used as given.
        FunctionAnchor? anchor = update.Anchor is not null && update.Anchor.Inputs is not { Count: 0 }
            ? update.Anchor
            : update.Anchor is null ? existing.Anchor : null;

        Selravo.Atlas.Infrastructure.Persistence.Validation.ValidationResult validation =
            Selravo.Atlas.Application.V2.Domains.Functions.FunctionSaveValidator.Validate(
                ontology, uri, name, parameters, output, implementation, anchor, true);
        if (validation.HasErrors)
            return Result.Failure<FunctionDefinition>(new FunctionValidationError(validation));

        ontology.UpdateFunction(uri, update);
        // The candidates are the predicates from before the update; any the updated function still
        // uses are kept by the stillUsed set.
        RemoveUnusedInputProperties(ontology, existing.Parameters.Select(static p => p.PredicateUri));

        FunctionDefinition? function = ontology.GetFunction(uri);
        return function is null
            ? Result.Failure<FunctionDefinition>(new Error(
                "Function.NotUpdated",
                $"Function '{name}' was not updated",
                ErrorType.Unexpected))
            : Result.Success(function);
    }

    /// <summary>
    /// Removes a function and cleans up input properties it no longer uses, returning the
    /// removed function's name from the result.
    /// </summary>
    public static Result<string> Remove(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        string scope,
        string name)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        FunctionDefinition? function = ontology.GetFunction(uri);
        if (function is null)
            return Result.Failure<string>(Error.EntityNotFound("Function", name));

        // Dependents are read once here and handed to the error, so the refusal reports exactly
        // what this check saw.
        IReadOnlyList<DependentRef> blockers = FunctionDependents.Find(ontology, instanceMaps, uri);
        if (blockers.Count > 0)
            return Result.Failure<string>(new FunctionDeleteBlockedError(name, blockers));

        ontology.RemoveFunction(uri);
        // This runs after RemoveFunction so the removed function's own parameters no longer count
        // as in use.
        RemoveUnusedInputProperties(ontology, function.Parameters.Select(static p => p.PredicateUri));
        return Result.Success(name);
    }

    /// <summary>
    /// Removes <c>:param/</c> input properties that were candidates from a changed or
    /// deleted function and are no longer referenced anywhere. Properties with a source
    /// library and properties that still have dependents are left alone.
    /// </summary>
    private static void RemoveUnusedInputProperties(IOntologyStore ontology, IEnumerable<string> candidates)
    {
        // The set of predicates still used is built once, before any removal, from every function
        // now in the store, and compared ordinally.
        HashSet<string> stillUsed = ontology.GetFunctions()
            .SelectMany(static f => f.Parameters)
            .Select(static p => p.PredicateUri)
            .ToHashSet(StringComparer.Ordinal);

        // Null or empty candidates are dropped and duplicates removed, so each URI is checked at
        // most once.
        foreach (var uri in candidates.Where(static u => !string.IsNullOrEmpty(u)).Distinct(StringComparer.Ordinal))
        {
            // Only URIs containing ":param/" are removal candidates; anything still named by a
            // function parameter is skipped.
            if (!uri.Contains(":param/", StringComparison.Ordinal) || stillUsed.Contains(uri))
                continue;

            PropertyDefinition? property = ontology.GetProperty(uri);
            if (property is null || property.SourceLibrary is not null)
                continue; // leave property bridges alone.

            // A property that something still depends on is kept, even if no function parameter
            // names it.
            if (ontology.GetPropertyDependents(uri).Any())
                continue;

            ontology.RemoveProperty(uri);
        }
    }

    /// <summary>
    /// Rejects request fields that must be absolute URIs but are not.
    /// </summary>
    private static Error? CheckRequestShape(string? library, IReadOnlyList<ParameterDefinition>? parameters, FunctionOutput? output)
    {
        if (library is not null && !IsAbsoluteUri(library))
        {
            return new Error(
                "Function.InvalidLibrary",
                $"The 'library' field must be an absolute URI or null, but was '{library}'.",
                ErrorType.BadRequest);
        }

        // Null parameter entries are skipped, and the first bad entry is reported with its index,
        // for example parameters[2].predicateUri.
        for (var index = 0; index < (parameters?.Count ?? 0); index++)
        {
            ParameterDefinition? param = parameters![index];
            if (param is null || IsAbsoluteUri(param.PredicateUri))
                continue;

            return new Error(
                "Function.InvalidPredicateUri",
                $"The 'parameters[{index}].predicateUri' field (input '{param.Name}') must be an absolute URI.",
                ErrorType.BadRequest);
        }

        if (output is not null && !IsAbsoluteUri(output.PredicateUri))
        {
            return new Error(
                "Function.InvalidPredicateUri",
                $"The 'output.predicateUri' field (output '{output.Name}') must be an absolute URI.",
                ErrorType.BadRequest);
        }

        return null;
    }

    /// <summary>
    /// Blank or whitespace values fail before Uri.TryCreate is tried, and relative URIs fail
    /// because UriKind.Absolute is required.
    /// </summary>
    private static bool IsAbsoluteUri(string value) =>
        !string.IsNullOrWhiteSpace(value) && Uri.TryCreate(value, UriKind.Absolute, out _);

    private static FunctionAnchor? NormalizeAnchor(FunctionAnchor? anchor) =>
        anchor is { Inputs.Count: > 0 } ? anchor : null;
}
