using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// The single path that creates, updates, and deletes property <em>types</em>.
/// Bulk property add and the per-property <c>POST /api/properties</c> path share
/// it so a batch behaves exactly like N one-property requests.
/// </summary>
internal static class PropertyWriter
{
    /// <summary>
    /// Creates a property type in the given scope. Every refusal returns a failed Result before any
    /// write; only AddProperty touches the store, so a refused request leaves the ontology
    /// unchanged.
    /// </summary>
    public static Result<PropertyDefinition> Create(
        IOntologyStore ontology,
        string scope,
        AddPropertyRequest request)
    {
        // The name is checked first because every later step builds the property's URI from it.
        var nameError = LocalNameRule.CheckNewName(request.Name, "Property Type", "Property");
        if (nameError is not null) return Result.Failure<PropertyDefinition>(nameError);

        var uri = UrnHelper.BuildUri(scope, request.Name);
        // A URI already used by another kind of entity is refused before the same-kind duplicate
        // check below, so that clash reports as a kind collision rather than a plain conflict.
        var collision = KeyCollisionGuard.CrossKind(ontology, uri, "Property", "Property", "create");
        if (collision is not null) return Result.Failure<PropertyDefinition>(collision);

        if (ontology.PropertyExists(uri))
        {
            return Result.Failure<PropertyDefinition>(new Error(
                "Property.AlreadyExists",
                $"Property '{request.Name}' already exists",
                ErrorType.Conflict));
        }

        // The node URIs a request's localNames resolve against — a property
        // attaches to node TYPES, and a request localName must land on one.
        var nodeUris = ontology.GetNodeTypes().Select(n => n.Uri).ToList();

        // AttachToTypes must be non-null on create. A localName that resolves to no existing node
        // type is dropped rather than refused, so unknown attachments silently disappear from the
        // domain.
        var attachToTypes = request.AttachToTypes
            .Select(d => UrnHelper.ResolveToExistingUri(scope, d, ontology.NodeTypeExists, nodeUris))
            .Where(u => !string.IsNullOrEmpty(u))
            .Cast<string>()
            .ToList();

        // The range's URI. A union is echoed forms rows, and no single URI
        // names it, so the single Range is left unset — the union is the range
        // (the endpoints resolve the primary, `unionFirst`, from it). A single
        // range is assembled from the current forms rows.
        var rangeUnion = PropertyWriteResolver.BuildUnionRange(request.RangeUnion);
        // Range and RangeUnion are exclusive here: when a union is present, the single range is
        // null even if Range was also sent.
        var range = rangeUnion is null
            ? UrnHelper.ResolveToExistingUri(scope, request.Range, ontology.NodeTypeExists, nodeUris)
            : null;

        // The range kind the author asked for, checked against what it resolved
        // to. A refusal comes BEFORE the cross-library check, because a
        // data-type range is legitimately another library's.
        var rangeError = RangeRefusal(ontology, request.Range, range);
        if (rangeError is not null) return Result.Failure<PropertyDefinition>(rangeError);

        // This same range arrives three ways — flat, echoed field overrides, or
        // from the RDF graph — subtype stamping is what keeps it stored the same
        // whichever path it took. Built once, before the cross-library check.
        var compoundRange = PropertyWriteResolver.BuildCompoundRange(
            ontology, scope, request.Range, request.FieldTypeOverrides, request.FieldEnumOverrides);

        // Runs after RangeRefusal and only on the single resolved range; a null range (union case)
        // is passed through as-is.
        var rangeRefusal = CrossLibraryReferenceGuard.Check(
            ontology, scope, range, "Property range");
        if (rangeRefusal is not null) return Result.Failure<PropertyDefinition>(rangeRefusal);

        var attachRefusal = CrossLibraryReferenceGuard.Check(
            ontology, scope, attachToTypes, "Attachment type");
        if (attachRefusal is not null) return Result.Failure<PropertyDefinition>(attachRefusal);

        var subPropertyOf = PropertyWriteResolver.ResolveSubPropertyOf(ontology, scope, request.SubPropertyOf);

        // The enum type the property is drawn from, when it has one — also a
        // <see cref="PropertyDefinition"/> constructor-fixed key. It is NOT a
        // deontic value type: a deontic type must still be a record. It is the
        // property's own credential to carry enum identity, and it comes before
        // the default configuration that resolves against it.
        var enumType = string.IsNullOrWhiteSpace(request.EnumType)
            ? null
            : PropertyWriteResolver.ResolveEnumUri(ontology, scope, request.EnumType) ?? request.EnumType;

        // BuildDefaultConfig signals invalid input by throwing InvalidOperationException. It is
        // mapped to a validation error so the caller gets a 400-style result instead of an
        // exception.
        PropertyConfiguration? defaultConfig;
        try
        {
            defaultConfig = PropertyWriteResolver.BuildDefaultConfig(ontology, scope, uri, request.DefaultConfig);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<PropertyDefinition>(new Error(
                "Property.InvalidDefaultConfig", ex.Message, ErrorType.Validation));
        }

        var property = new PropertyDefinition(
            Uri: uri,
            Label: request.Label,
            Comment: request.Comment,
            AttachedTypes: attachToTypes,
            Range: range,
            IsObjectProperty: request.IsObjectProperty,
            DefaultConfig: defaultConfig,
            CompoundRange: compoundRange,
            SubPropertyOf: subPropertyOf,
            RangeUnion: rangeUnion,
            EnumType: enumType);

        // The store throws InvalidOperationException for a bad enum binding, which is only
        // detectable at write time; it becomes a validation failure carrying the store's message.
        try
        {
            ontology.AddProperty(property);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<PropertyDefinition>(new Error(
                "Property.InvalidEnumBinding", ex.Message, ErrorType.Validation));
        }

        // Re-read the stored value so the response reflects what was persisted;
        // fall back to the value submitted if the read-back yields nothing.
        return Result.Success(ontology.GetProperty(uri) ?? property);
    }

    /// <summary>
    /// Updates an existing property. Null fields in the request mean "leave unchanged"; for
    /// SubPropertyOf and EnumType an empty string means "clear".
    /// </summary>
    public static Result<PropertyDefinition> Update(
        IOntologyStore ontology,
        string scope,
        string name,
        UpdatePropertyApiRequest update)
    {
        // A missing local property is not reported as not-found yet: an imported declaration gets
        // its own refusal first, and a truly absent one falls through to UpdateProperty returning
        // false.
        var uri = UrnHelper.BuildUri(scope, name);

        // The scope's own slot may be empty while another library still declares
        // the property. Refuse that before resolving localNames — attachment URIs
        // resolve scope-prefixed, and a leaf override from another scope would
        // turn this into a confusing attachment failure.
        if (ontology.GetProperty(uri) is null &&
            ImportedPropertyRefusal(ontology, scope, name) is { } importedRefusal)
        {
            return Result.Failure<PropertyDefinition>(importedRefusal);
        }

        var nodeUris = ontology.GetNodeTypes().Select(n => n.Uri).ToList();

        // A deontic attachment is a type object: localNames resolve the same way
        // the create path and the per-leaf pin resolve them.
        List<string>? attachToTypes = update.AttachToTypes is null ? null
            : update.AttachToTypes
                .Select(d => UrnHelper.ResolveToExistingUri(scope, d, ontology.NodeTypeExists, nodeUris))
                .Where(u => !string.IsNullOrEmpty(u))
                .Cast<string>()
                .ToList();

        // The forms echo sends: the range as one context-free form per option.
        var rangeUnion = PropertyWriteResolver.BuildUnionRange(update.RangeUnion);

        // Compound (inline-records) mode: the range is a deontic RECORD. It is
        // echoed not as a `range`, but as per-field `fieldTypeOverrides` rows
        // — a field's value and enum type carry TWO values, which the flat
        // overloads cannot. Read first only; persisted by the update below.
        var compoundRange = PropertyWriteResolver.BuildCompoundRange(
            ontology, scope, update.Range,
            update.FieldTypeOverrides, update.FieldEnumOverrides);

        // A flat single range — assembled from the current forms rows, or sent as a string.
        var range = compoundRange is null && rangeUnion is null
            ? UrnHelper.ResolveToExistingUri(scope, update.Range, ontology.NodeTypeExists, nodeUris)
            : null;

        // The range kind the author asked for — refused before the write, since
        // the stored value is not what they sent.
        var rangeError = RangeRefusal(ontology, update.Range, range);
        if (rangeError is not null) return Result.Failure<PropertyDefinition>(rangeError);

        var rangeRefusal = CrossLibraryReferenceGuard.Check(
            ontology, scope, range, "Property range");
        if (rangeRefusal is not null) return Result.Failure<PropertyDefinition>(rangeRefusal);

        // Only checked when attachments were sent; null leaves the stored domain untouched.
        if (attachToTypes is not null)
        {
            var attachRefusal = CrossLibraryReferenceGuard.Check(
                ontology, scope, attachToTypes, "Attachment type");
            if (attachRefusal is not null) return Result.Failure<PropertyDefinition>(attachRefusal);
        }

        // An explicit "" clears the property-of link; an absent field is unchanged.
        var subPropertyOf = update.SubPropertyOf switch
        {
            null => null,
            "" => "",
            _ => PropertyWriteResolver.ResolveSubPropertyOf(ontology, scope, update.SubPropertyOf)
        };

        // Same absent-vs-"" rule as the parent link, and symmetrical: absent is
        // unchanged, "" severs the enum binding.
        var enumType = update.EnumType switch
        {
            null => null,
            "" => "",
            _ => PropertyWriteResolver.ResolveEnumUri(ontology, scope, update.EnumType) ?? update.EnumType
        };

        PropertyConfiguration? defaultConfig;
        try
        {
            defaultConfig = PropertyWriteResolver.BuildDefaultConfig(ontology, scope, uri, update.DefaultConfig);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<PropertyDefinition>(new Error(
                "Property.InvalidDefaultConfig", ex.Message, ErrorType.Validation));
        }

        var request = new UpdatePropertyRequest(
            Label: update.Label,
            Comment: update.Comment,
            Domains: attachToTypes,
            Range: range,
            IsObjectProperty: update.IsObjectProperty,
            CompoundRange: compoundRange,
            SubPropertyOf: subPropertyOf,
            RangeUnion: rangeUnion,
            EnumType: enumType,
            DefaultConfig: defaultConfig,
            ClearDefaultConfig: update.ClearDefaultConfig);

        // False from UpdateProperty means no property at this URI, reported as not-found.
        bool updated;
        try
        {
            updated = ontology.UpdateProperty(uri, request);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<PropertyDefinition>(new Error(
                "Property.InvalidEnumBinding", ex.Message, ErrorType.Validation));
        }

        if (!updated) return Result.Failure<PropertyDefinition>(Error.EntityNotFound("Property", name));

        // The read-back is expected to succeed because UpdateProperty just returned true for the
        // same URI.
        return Result.Success(ontology.GetProperty(uri)!);
    }

    /// <summary>
    /// Deletes a property and returns its name. It is refused as not-found when absent, and as a
    /// conflict while any dependent still references it.
    /// </summary>
    public static Result<string> Remove(IOntologyStore ontology, string scope, string name)
    {
        var uri = UrnHelper.BuildUri(scope, name);
        if (ontology.GetProperty(uri) is null)
            return Result.Failure<string>(Error.EntityNotFound("Property", name));

        // A deontic argument on a multi-arity scheme is NOT removed with its
        // property — one scheme keeps the others. This gets the same clean 409 as
        // removing a node, rather than a generic 400.
        var dependents = ontology.GetPropertyDependents(uri)
            .Select(d => new DependentRef(
                UrnHelper.ExtractLocalName(d.Uri),
                UrnHelper.ExtractLocalName(d.Uri),
                d.Kind,
                d.ReferenceType))
            .ToList();
        // A single dependent blocks removal; nothing is deleted partially.
        if (dependents.Count > 0)
        {
            return Result.Failure<string>(new PropertyDeleteBlockedError(name, dependents));
        }

        ontology.RemoveProperty(uri);
        return Result.Success(name);
    }

    /// <summary>
    /// The property is declared by another scope and this scope has no slot of
    /// its own to author — surfaced as a validation error before any
    /// cross-library guard runs.
    /// </summary>
    private static Error? ImportedPropertyRefusal(IOntologyStore ontology, string scope, string name)
    {
        // Resolves the bare name against every known property URI, not just this scope's, so a
        // declaration in another library is found.
        var resolvedUri = UrnHelper.ResolveToExistingUri(
            scope, name, ontology.PropertyExists, ontology.GetProperties().Select(p => p.Uri));
        if (resolvedUri is null) return null;

        if (ontology.GetProperty(resolvedUri) is not { } prop) return null;
        // SourceLibrary may be null; the message then falls back to a generic phrase.
        var libraryName = prop.SourceLibrary ?? "another scope";
        var localName = UrnHelper.ExtractLocalName(prop.Uri);
        return new Error(
            "Property.NotWritableInScope",
            $"Property '{localName}' is declared by '{libraryName}' and cannot be changed from '{scope}'. " +
            $"Pin the open leaf on the type that uses it, or pin '{localName}' in '{libraryName}'.",
            ErrorType.Validation);
    }

    /// <summary>
    /// The range kind the author asked for checked against the range the ontology
    /// resolved — a refusal when they ask for a data-type range and get an entity
    /// type instead.
    ///
    /// A property's value type is a primitive or a data type, and the wizard
    /// already scopes the value picker to that — this is the same rule enforced,
    /// not a stricter one. Without it the picker and the write rule disagree, and
    /// the write is refused where the UI offered the option.
    /// </summary>
    private static Error? RangeRefusal(IOntologyStore ontology, string? requested, string? resolvedUri)
    {
        // Only a range that resolved to an existing node type can be refused; primitives,
        // unresolved names and a null range pass.
        if (string.IsNullOrEmpty(resolvedUri) || !ontology.NodeTypeExists(resolvedUri)) return null;

        // A data type or an enumeration — both value types. Only an entity type
        // is refused: that is the range that does not topologise.
        if (ontology.CompoundTypeExists(resolvedUri)) return null;

        // Echoes the author's own text when they sent one, otherwise the resolved URI, so the
        // message names what they picked.
        var asked = string.IsNullOrWhiteSpace(requested) ? resolvedUri : requested;
        // The range reaching this line is never a compound type, so it is labelled either an
        // enumeration or an entity type.
        var kind = ontology.GetEnumType(resolvedUri) is not null ? "an enumeration type" : "an entity type";
        return new Error(
            "Property.InvalidRange",
            $"Value type '{asked}' is {kind}. A property's value type is a primitive or a data type; " +
            "to source a value's fields independently, make it a data type and use the Composed strategy.",
            ErrorType.Validation);
    }
}
