using Microsoft.CodeAnalysis.CSharp;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

/// <summary>
/// Validates a <see cref="FunctionDefinition"/> before it is saved
/// (rules O-F1..O-F6).
/// </summary>
internal static class FunctionSaveValidator
{
    private const string FilePath = "ontology.jsonld";

    /// <summary>The anchor input's reserved name (O-F6).</summary>
    private const string ReservedAnchorName = "anchor";

    public static ValidationResult Validate(
        IOntologyStore ontology,
        string functionUri,
        string name,
        IReadOnlyList<ParameterDefinition> parameters,
        FunctionOutput output,
        FunctionImplementation implementation,
        FunctionAnchor anchor,
        bool isExistingTarget)
    {
        // All rule checks run and every violation is collected, so one save attempt reports every
        // problem at once instead of stopping at the first.
        var violations = new List<ValidationViolation>();

        // ---- O-F1: identity --------------------------------------------------------
        if (string.IsNullOrWhiteSpace(name))
        {
            violations.Add(Error("O-F1", "Function name must not be empty."));
        }
        else if (!isExistingTarget && ontology.FunctionExists(functionUri))
        {
            violations.Add(Error("O-F1", $"Function '{name}' already exists (URI '{functionUri}')."));
        }

        // ---- O-F2: signature types -------------------------------------------------
        foreach (var p in parameters)
        {
            if (!IsResolvableType(ontology, p.Type))
            {
                violations.Add(Error("O-F2", $"Input '{p.Name}' type '{p.Type}' does not resolve to a Primitive or Data Type in scope."));
            }
        }

        // A missing output gets an O-F4 error here and skips the type check, which would otherwise
        // dereference null.
        if (output is null)
        {
            // A Function has exactly one output, and that output is its return value.
            // A Function — anchored or not — must declare one; a body with no return
            // could not produce the output type.
            violations.Add(Error("O-F4", "A function must declare exactly one output."));
        }
        else if (!IsResolvableType(ontology, output.Type))
        {
            violations.Add(Error("O-F2", $"Output '{output.Name}' type '{output.Type}' does not resolve to a Primitive or Data Type in scope."));
        }

        // ---- O-F4: the implementation ----------------------------------------------
        if (implementation is null || string.IsNullOrWhiteSpace(implementation.Body))
        {
            violations.Add(Error("O-F4", "A function must have a non-empty implementation body."));
        }

        // ---- O-F3: a shared predicate must keep its type ---------------------------
        var existingPredicateTypes = ExistingPredicateTypes(ontology, functionUri);
        // The map excludes this function's own URI, so changing the type of a predicate only this
        // function uses is allowed.
        foreach (var p in parameters)
        {
            if (!string.IsNullOrEmpty(p.PredicateUri)
                && existingPredicateTypes.TryGetValue(p.PredicateUri, out var declaredType)
                && !TypeEquals(declaredType, p.Type))
            {
                violations.Add(Error("O-F3",
                    $"Input '{p.Name}' reuses shared predicate '{p.PredicateUri}' " +
                    $"with type '{p.Type}', but it is already declared with type '{declaredType}'."));
            }
        }

        // An anchor with no inputs makes no claim about its datetime fields — they
        // are unenforced until an input is supplied.
        if (anchor?.Inputs is { Count: > 0 })
        {
            // A null output fails O-F5 as well as O-F4, since no field of a missing type can be a
            // datetime.
            if (output is null || !FieldIsDatetime(ontology, output.Type, anchor.OutputField))
            {
                violations.Add(Error("O-F5", $"Anchor output field '{anchor.OutputField}' is not a datetime field of the output type."));
            }

            foreach (var input in anchor.Inputs)
            {
                // Names match ordinally, so "Start" does not satisfy an anchor input naming
                // "start".
                var parameter = parameters.FirstOrDefault(p => p.Name == input.ParameterName);
                if (parameter is null)
                {
                    violations.Add(Error("O-F5", $"Anchor input '{input.ParameterName}' does not name one of the function's inputs."));
                }
                else if (!FieldIsDatetime(ontology, parameter.Type, input.InputField))
                {
                    violations.Add(Error("O-F5", $"Anchor input '{input.ParameterName}' field '{input.InputField}' is not a datetime field."));
                }
            }
        }

        AddNameViolations(ontology, functionUri, parameters, output, anchor, isExistingTarget, violations);

        return new ValidationResult(violations);
    }

    /// <summary>
    /// O-F6: a new input name must be an identifier and not a C# keyword, and on an
    /// anchored function no input may use the reserved anchor name. A new or changed
    /// output name must satisfy the local name rule. Names already stored on the
    /// existing function are accepted as they are.
    /// </summary>
    private static void AddNameViolations(
        IOntologyStore ontology,
        string functionUri,
        IReadOnlyList<ParameterDefinition> parameters,
        FunctionOutput output,
        FunctionAnchor anchor,
        bool isExistingTarget,
        List<ValidationViolation> violations)
    {
        // Only an existing target has stored names to grandfather; a new function checks every
        // input name.
        var existing = isExistingTarget ? ontology.GetFunction(functionUri) : null;
        var existingInputs = existing is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : existing.Parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);

        // 'anchor' names the anchor input only on an anchored function; on an
        // unanchored one it is a plain name, subject only to identifier rules.
        var isAnchored = anchor?.Inputs is { Count: > 0 };

        foreach (var p in parameters)
        {
            var name = p.Name;
            var isReservedName = string.Equals(name, ReservedAnchorName, StringComparison.Ordinal);
            // On an anchored function the reserved name is refused before the stored-name check,
            // so even a name already stored as 'anchor' is rejected.
            if (isReservedName && isAnchored)
            {
                violations.Add(Error("O-F6", AnchorNameMessage(name)));
                continue;
            }

            // Stored names skip the identifier and keyword checks, so a name saved under older
            // rules still passes on update.
            if (existingInputs.Contains(name))
            {
                // An already stored name is kept as it is.
                continue;
            }

            if (!IsIdentifier(name))
            {
                violations.Add(Error("O-F6",
                    $"Input '{name}' has an invalid name. " +
                    "An input name can only contain letters, digits and underscores (_), " +
                    "and cannot start with a digit."));
                continue;
            }

            // Roslyn reports contextual words such as "var" or "async" as keywords too, so those
            // are refused as well.
            if (SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None)
            {
                violations.Add(Error("O-F6",
                    $"Input '{name}' has an invalid name: '{name}' is a reserved word in C#. Choose another name."));
                continue;
            }

            // Reached only on an unanchored function; with the identifier and keyword checks
            // passed, this still refuses 'anchor' for a new input.
            if (isReservedName)
            {
                violations.Add(Error("O-F6", AnchorNameMessage(name)));
            }
        }

        // An unchanged output name is accepted even if it breaks the local name rule; a new
        // function compares against null, so its output is always checked.
        if (output is not null
            && !string.Equals(output.Name, existing?.Output?.Name, StringComparison.Ordinal)
            && !LocalNameRule.IsAllowed(output.Name))
        {
            violations.Add(Error("O-F6",
                $"Output '{output.Name}' has an invalid name. " +
                "An output name can only contain letters, digits, underscores (_) and hyphens (-)."));
        }
    }

    /// <summary>The error given when a name is reserved for an anchored function's anchor input.</summary>
    private static string AnchorNameMessage(string name) =>
        $"Input '{name}' has an invalid name: '{ReservedAnchorName}' is reserved for the anchor of an " +
        "anchored function. Choose another name.";

    /// <summary>
    /// Whether <paramref name="name"/> may be an input name: an identifier made of
    /// letters, digits or underscores, not starting with a digit. The caller
    /// checks reserved words separately.
    /// </summary>
    private static bool IsIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        // Only ASCII letters count, so "naïve" fails even though C# would accept it as an
        // identifier; "_1" passes and "1a" fails.
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            var isFirstCharacter = i == 0;
            var isIdentifierCharacter =
                c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_' ||
                (!isFirstCharacter && c is >= '0' and <= '9');

            if (!isIdentifierCharacter)
                return false;
        }

        return true;
    }

    // ----------------------------------------------------------------------------
    // helpers
    // ----------------------------------------------------------------------------

    private static ValidationViolation Error(string ruleId, string message) =>
        new(ruleId, ValidationSeverity.Error, FilePath, null, null, message);

    /// <summary>True when <paramref name="typeUri"/> is an XSD primitive or names a
    /// compound Data Type known to the ontology.</summary>
    private static bool IsResolvableType(IOntologyStore ontology, string typeUri)
    {
        // Null or empty types are unresolvable, which also stops the StartsWith calls below from
        // receiving null.
        if (string.IsNullOrEmpty(typeUri))
            return false;

        if (IsPrimitive(typeUri))
            return true;

        return ontology.GetCompoundType(typeUri) is not null;
    }

    /// <summary>
    /// Both the full XSD namespace and the "xsd:" prefix count, so "xsd:string" and its expanded
    /// form are both primitives without a store lookup.
    /// </summary>
    private static bool IsPrimitive(string typeUri) =>
        typeUri.StartsWith("http://www.w3.org/2001/XMLSchema#", StringComparison.Ordinal)
        || typeUri.StartsWith("xsd:", StringComparison.Ordinal);

    /// <summary>True when <paramref name="fieldName"/> is a datetime field of the
    /// named compound type.</summary>
    private static bool FieldIsDatetime(IOntologyStore ontology, string compoundTypeUri, string fieldName)
    {
        if (string.IsNullOrEmpty(compoundTypeUri) || string.IsNullOrEmpty(fieldName))
            return false;

        // A primitive has no fields, so it can never hold a datetime field.
        if (IsPrimitive(compoundTypeUri))
            return false;

        var compound = ontology.GetCompoundType(compoundTypeUri);
        var field = compound?.Fields.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.Ordinal));

        return field is not null && IsDatetimeType(field.TypeUri);
    }

    /// <summary>
    /// Only dateTime counts; xsd:date or xsd:dateTimeStamp do not satisfy an anchor.
    /// </summary>
    private static bool IsDatetimeType(string typeUri) =>
        string.Equals(typeUri, "xsd:dateTime", StringComparison.Ordinal)
        || string.Equals(typeUri, "http://www.w3.org/2001/XMLSchema#dateTime", StringComparison.Ordinal);

    /// <summary>Type names in saved Function parameters may be CURIE-compacted; ontology accessors return expanded URIs.</summary>
    private static bool TypeEquals(string a, string b) =>
        string.Equals(a is null ? null : OntologyStore.ExpandCurie(a),
                      b is null ? null : OntologyStore.ExpandCurie(b),
                      StringComparison.Ordinal);

    /// <summary>
    /// The declared type of every shared predicate already used by another Function,
    /// keyed by predicate URI. An input whose predicate is in this map must carry the
    /// same type (O-F3).
    /// </summary>
    private static Dictionary<string, string> ExistingPredicateTypes(IOntologyStore ontology, string selfUri)
    {
        var types = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var other in ontology.GetFunctions())
        {
            // This function's own stored parameters are left out, so its previous types never
            // block its own update.
            if (string.Equals(other.Uri, selfUri, StringComparison.Ordinal))
                continue;
            foreach (var p in other.Parameters)
            {
                if (!string.IsNullOrEmpty(p.PredicateUri))
                    types[p.PredicateUri] = p.Type;
            }
        }
        return types;
    }
}
