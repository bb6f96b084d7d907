using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Semantic instance-map rules — phase <see cref="ValidationPhase.InstanceSemantic"/>.
/// Validates <c>*.map.json</c> files against the loaded ontology and instance types:
/// property URIs must be registered in the ontology, declared properties
/// must be attached to the instance's type, static literals must match the property's
/// effective range, member and parameter references must resolve to real
/// properties / function parameters, and calculated strategies must reference registered
/// functions.
/// </summary>
public sealed class InstancePropertyRules : IValidationRule
{
    private static readonly IReadOnlyCollection<string> _ruleIds =
    [
        "I-B2", "I-B3", "I-B4", "I-B9",
        "I-B15", "I-B16", "I-B17", "I-B18",
        "I-B19", "I-B20", "I-B21",
        "I-B22",
    ];

    /// <summary>Matches template placeholders such as <c>[name]</c> or <c>[name, args]</c>.</summary>
    private static readonly Regex TemplatePlaceholderRegex = new(@"\[\w+(?:,\s*[^\]]+)?\]", RegexOptions.Compiled);

    /// <summary>Rules that must pass before a given rule runs.</summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> _prerequisites =
        new Dictionary<string, IReadOnlyCollection<string>>
        {
            ["I-B3"] = new[] { "I-B2" },
            ["I-B4"] = new[] { "I-B2" },
            ["I-B9"] = new[] { "I-B2" },
            ["I-B15"] = new[] { "I-B2" },
            ["I-B16"] = new[] { "I-B2" },
            ["I-B17"] = new[] { "I-B2" },
            ["I-B18"] = new[] { "I-B2" },
            ["I-B20"] = new[] { "I-B19" },
            ["I-B21"] = new[] { "I-B19", "I-B20" },
            ["I-B22"] = new[] { "I-B2", "I-B9" },
        };

    private readonly IOntologyStore _ontology;
    private readonly IInstanceMapStore _instanceMaps;
    private readonly IUriSuggestionService _suggestion;
    private readonly ISubClassOfWalker _subClassOf;
    private readonly IFunctionRegistry? _functionRegistry;

    /// <summary>Creates the rules.</summary>
    public InstancePropertyRules(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        IUriSuggestionService suggestion,
        ISubClassOfWalker subClassOf,
        IFunctionRegistry? functionRegistry = null)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
        _instanceMaps = instanceMaps ?? throw new ArgumentNullException(nameof(instanceMaps));
        _suggestion = suggestion ?? throw new ArgumentNullException(nameof(suggestion));
        _subClassOf = subClassOf ?? throw new ArgumentNullException(nameof(subClassOf));
        _functionRegistry = functionRegistry;
    }

    /// <inheritdoc/>
    public ValidationPhase Phase => ValidationPhase.InstanceSemantic;

    /// <inheritdoc/>
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Prerequisites => _prerequisites;

    /// <inheritdoc/>
    public void Apply(ValidationContext context)
    {
        IReadOnlyList<PropertyDefinition> properties = context.Properties;
        IReadOnlyDictionary<string, PropertyDefinition> propertyByUri = context.PropertyByUri;
        IReadOnlySet<string> knownPropertyUris = context.KnownPropertyUris;
        var attachedPropsByType = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Attached-property sets are cached per instance type for this Apply call only. They are
        // built lazily, only when an I-B3 error needs a suggestion.
        HashSet<string> CandidatesForType(string instanceType)
        {
            if (attachedPropsByType.TryGetValue(instanceType, out HashSet<string>? cached))
            {
                return cached;
            }

            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (PropertyDefinition propertyDef in properties)
            {
                // Properties with no attached types are skipped here, so a property granted only
                // through a relationship is never offered as a suggestion, even though
                // IsAttachedToType would accept it.
                if (propertyDef.AttachedTypes.Count != 0 && IsAttachedToType(context, propertyDef, instanceType))
                {
                    result.Add(propertyDef.Uri);
                }
            }

            attachedPropsByType[instanceType] = result;
            return result;
        }

        // A registry on the context takes precedence over the one given to the constructor. With
        // neither, I-B9 never fires.
        IFunctionRegistry? registry = context.FunctionRegistry ?? _functionRegistry;
        foreach (string instanceMapFilename in context.InstanceMapFiles)
        {
            string filePath = "instances/" + instanceMapFilename + ".map.json";

            // InstanceFormat errors mark instance-map files structurally broken; skip
            // semantic checks for files whose syntactic entries reported errors.
            if (context.HasFiredFromPhaseAtPrefix(Scope.ForFile(filePath), ValidationPhase.InstanceFormat))
            {
                // Skipping here keeps the semantic rules from piling errors onto a file whose
                // structure already failed. It relies on the InstanceFormat phase having run and
                // reported under this file's scope prefix.
                continue;
            }

            // This indexer throws if a filename listed in InstanceMapFiles has no entry in
            // DefsByFile, so the two collections must be filled together.
            List<InstanceMapDefinition> instanceMaps = context.DefsByFile[instanceMapFilename];
            for (int defIndex = 0; defIndex < instanceMaps.Count; defIndex++)
            {
                InstanceMapDefinition def = instanceMaps[defIndex];
                if (def.Properties is null)
                {
                    continue;
                }

                foreach ((string propertyUri, List<PropertyStrategyEntry> entries) in def.Properties)
                {
                    Scope propertyScope = Scope.ForFile(filePath).Append($"def:{defIndex}").Append("property:" + propertyUri);
                    if (!knownPropertyUris.Contains(propertyUri))
                    {
                        string? suggestion = null;
                        string? bestCandidate = context.Suggestions.Suggest(propertyUri, knownPropertyUris, SuggestionKind.Property);
                        if (bestCandidate is not null)
                        {
                            suggestion = "Did you mean '" + bestCandidate + "'?";
                        }

                        context.Report(propertyScope, new ValidationViolation(
                            "I-B2",
                            ValidationSeverity.Error,
                            filePath,
                            $"/{defIndex}/properties/{propertyUri}",
                            def.Id,
                            "Property URI '" + propertyUri + "' is not registered in the ontology as owl:DatatypeProperty or owl:ObjectProperty.",
                            suggestion));
                        // Nothing else is checked for an unregistered property: attachment, range
                        // and strategy checks all need its definition. This matches the I-B2
                        // prerequisite of the later rules.
                        continue;
                    }

                    // A URI can be in KnownPropertyUris without a definition in PropertyByUri.
                    // Such properties pass I-B2 silently and get no further checks.
                    if (!propertyByUri.TryGetValue(propertyUri, out PropertyDefinition? propertyDef))
                    {
                        continue;
                    }

                    // I-B3: property must be attached to the instance's type: the type
                    // declares it (or inherits it from a supertype) OR a relationship grants it.
                    if (!string.IsNullOrEmpty(def.Type) && !IsAttachedToType(context, propertyDef, def.Type))
                    {
                        string? propSuggestion = null;
                        HashSet<string> attachedForType = CandidatesForType(def.Type);
                        // The suggestion is drawn only from properties attached to the instance's
                        // type, so it names something that would pass I-B3. An empty candidate set
                        // yields no suggestion.
                        if (attachedForType.Count > 0)
                        {
                            string? bestCandidate = context.Suggestions.Suggest(propertyUri, attachedForType, SuggestionKind.Property);
                            if (bestCandidate is not null)
                            {
                                propSuggestion = "Did you mean '" + bestCandidate + "'?";
                            }
                        }

                        string attachedDescription = propertyDef.AttachedTypes.Count == 0
                            ? "the property is not attached to any type"
                            : propertyDef.AttachedTypes.Count == 1
                                ? $"the property is attached to type '{propertyDef.AttachedTypes[0]}'"
                                : $"the property is attached to types {{{string.Join(", ", propertyDef.AttachedTypes.Select(d => $"'{d}'"))}}}";
                        context.Report(propertyScope, new ValidationViolation(
                            "I-B3",
                            ValidationSeverity.Error,
                            filePath,
                            $"/{defIndex}/properties/{propertyUri}",
                            def.Id,
                            $"Property '{propertyUri}' is not attached to type '{def.Type}' " +
                            $"(instance '{def.Id}'): {attachedDescription}, and '{def.Type}' is neither " +
                            $"a declared-attachment type nor a subtype of one. A property may be " +
                            $"declared on an instance only when it is attached to the instance's type " +
                            $"or one of its supertypes.",
                            propSuggestion));
                    }

                    if (entries is null)
                    {
                        continue;
                    }

                    // Null entries are counted as non-composite by the null-conditional. Example:
                    // [Composite, null, Composite] gives a count of 2 and reports I-B17.
                    int compositeEntryCount = entries.Count(en => en?.Type == "CompositeStrategy");
                    if (compositeEntryCount > 1)
                    {
                        context.Report(propertyScope, new ValidationViolation(
                            "I-B17",
                            ValidationSeverity.Error,
                            filePath,
                            $"/{defIndex}/properties/{propertyUri}",
                            def.Id,
                            $"Property '{propertyUri}' has {compositeEntryCount} CompositeStrategy " +
                            $"entries; at most one is allowed (v1 supports no temporal mode-switching — " +
                            $"members may still carry their own validFrom intervals)."));
                    }

                    for (int strategyIndex = 0; strategyIndex < entries.Count; strategyIndex++)
                    {
                        PropertyStrategyEntry? strategyDef = entries[strategyIndex];
                        if (strategyDef is null)
                        {
                            continue;
                        }

                        Scope entryScope = propertyScope.Append($"entry:{strategyIndex}");
                        if (strategyDef.Type == "CompositeStrategy")
                        {
                            ValidateCompositeEntry(context, propertyUri, propertyDef, strategyDef,
                                entryScope, $"/{defIndex}/properties/{propertyUri}/{strategyIndex}", filePath, def.Id, def.Type);
                            // A composite entry skips the static, calculated, cross-node and
                            // reference checks below. Its members are validated only inside
                            // ValidateCompositeEntry.
                            continue;
                        }

                        // A null Value skips I-B4. So does an entry whose Type differs from
                        // "StaticStrategy" in case, because these comparisons are ordinal.
                        if (strategyDef.Type == "StaticStrategy" && strategyDef.Value is not null)
                        {
                            // Constant -> literal: the literal must match the property's effective range.
                            string? staticMismatch = StaticLiteralRangeChecker.CheckStaticLiteral(
                                _ontology, propertyUri, propertyDef, strategyDef.Value, def.Type);
                            if (staticMismatch is not null)
                            {
                                context.Report(entryScope, new ValidationViolation(
                                    "I-B4",
                                    ValidationSeverity.Error,
                                    filePath,
                                    $"/{defIndex}/properties/{propertyUri}/{strategyIndex}/value",
                                    def.Id,
                                    staticMismatch));
                            }
                        }

                        if (strategyDef.Type == "CalculatedStrategy"
                            && registry is not null
                            && !string.IsNullOrEmpty(strategyDef.FunctionUri)
                            && registry.TryGetDelegate(strategyDef.FunctionUri) is null)
                        {
                            // The registered URIs are copied into a set only when an error is
                            // being reported, so a valid entry pays no copy cost.
                            HashSet<string> known = registry.RegisteredUris.ToHashSet(StringComparer.Ordinal);
                            string? suggestion = null;
                            // SuggestionKind.Property is used for function URIs too. It controls
                            // how candidates are matched, not which set they come from.
                            string? bestCandidate = context.Suggestions.Suggest(strategyDef.FunctionUri, known, SuggestionKind.Property);
                            if (bestCandidate is not null)
                            {
                                suggestion = "Did you mean '" + bestCandidate + "'?";
                            }

                            context.Report(entryScope, new ValidationViolation(
                                "I-B9",
                                ValidationSeverity.Error,
                                filePath,
                                $"/{defIndex}/properties/{propertyUri}/{strategyIndex}/functionUri",
                                def.Id,
                                $"CalculatedStrategy on property '{propertyUri}' references " +
                                $"function URI '{strategyDef.FunctionUri}', which is not " +
                                $"registered in the FunctionRegistry.",
                                suggestion));
                        }

                        if (strategyDef.Type == "CalculatedStrategy")
                        {
                            // Parameter binding is checked even when I-B9 fired just above.
                            // ValidateCalculatedArgumentParameters looks the function up in the
                            // ontology, not the registry, so the two can disagree.
                            ValidateCalculatedArgumentParameters(context, strategyDef, propertyUri,
                                entryScope, $"/{defIndex}/properties/{propertyUri}/{strategyIndex}", filePath, def.Id);
                        }

                        // Cross-node arguments are checked for every non-composite strategy type,
                        // not only CalculatedStrategy. Only the messages say "CalculatedStrategy".
                        ValidateCrossNodeArguments(context, strategyDef, propertyUri, propertyByUri,
                            entryScope, $"/{defIndex}/properties/{propertyUri}/{strategyIndex}", filePath, def.Id);

                        if (strategyDef.Type == "ReferenceStrategy")
                        {
                            ValidateReferenceStrategyEntry(context, strategyDef, propertyUri, propertyDef, propertyByUri,
                                entryScope, $"/{defIndex}/properties/{propertyUri}/{strategyIndex}", filePath, def.Id, def.Type);
                        }
                    }
                }
            }
        }
    }

    /// <summary>Runs the rules standalone against the configured stores.</summary>
    internal ValidationResult Validate()
    {
        // Outside the pipeline no prior phase has reported anything, so the InstanceFormat skip
        // never triggers, and prerequisite ordering depends on how ValidationContext applies
        // _prerequisites.
        var context = new ValidationContext(_ontology, _instanceMaps, _suggestion, _subClassOf, _prerequisites, _functionRegistry, null, null);
        Apply(context);
        return new ValidationResult(context.Violations);
    }

    /// <summary>
    /// Validates a property entry's <c>arguments</c> array against the domain-wide expanded id set.
    /// I-B19 (error) when a <c>propertyRef</c> argument's <c>instanceUri</c> points at an instance id
    /// that is not defined anywhere in the instance map — the reference resolves to <c>null</c> at
    /// runtime and the input reads <c>null</c>.
    ///
    /// I-B20 (error) when the <c>instanceUri</c> resolves to a known instance but the
    /// <c>propertyUri</c> is not registered in the ontology, or is neither attached to the referenced
    /// instance's type (or its supertypes) nor granted by a relationship of that type.
    /// </summary>
    /// <param name="context">Pipeline context (KnownPropertyUris, PropertyByUri, AllExpandedIds).</param>
    /// <param name="entry">The property strategy entry being inspected.</param>
    /// <param name="propUri">Property URI under which the entry was declared (for messages).</param>
    /// <param name="propertyByUri">Property definitions keyed by property URI.</param>
    /// <param name="entryScope">Current validation scope for violation reporting.</param>
    /// <param name="entryPtr">JSON pointer to the property strategy entry.</param>
    /// <param name="filePath">Source file path.</param>
    /// <param name="instanceId">Owning instance id (AffectedId).</param>
    private static void ValidateCrossNodeArguments(
        ValidationContext context,
        PropertyStrategyEntry entry,
        string propUri,
        IReadOnlyDictionary<string, PropertyDefinition> propertyByUri,
        Scope entryScope,
        string entryPtr,
        string filePath,
        string instanceId)
    {
        if (entry.Arguments is null || entry.Arguments.Count == 0)
        {
            return;
        }

        for (int argIndex = 0; argIndex < entry.Arguments.Count; argIndex++)
        {
            StrategyArgumentEntry? arg = entry.Arguments[argIndex];
            if (arg is null || !string.Equals(arg.Type, "propertyRef", StringComparison.Ordinal))
            {
                continue;
            }

            // Placeholders resolve at expand time; treat as wildcards.
            if (string.IsNullOrEmpty(arg.InstanceUri) || TemplatePlaceholderRegex.IsMatch(arg.InstanceUri))
            {
                continue;
            }

            Scope argScope = entryScope.Append($"arg:{argIndex}");

            if (!context.AllExpandedIds.Contains(arg.InstanceUri))
            {
                // I-B19: target instance id is unknown within the domain; the reference
                // resolves to null at runtime.
                context.Report(argScope, new ValidationViolation(
                    "I-B19",
                    ValidationSeverity.Error,
                    filePath,
                    $"{entryPtr}/arguments/{argIndex}/instanceUri",
                    instanceId,
                    $"CalculatedStrategy on property '{propUri}' has a cross-node propertyRef " +
                    $"whose instanceUri '{arg.InstanceUri}' does not match any expanded instance " +
                    $"id in the domain. The reference resolves to null at runtime (no recompute " +
                    $"routing is built and the input reads null)."));
                // An unknown instance stops here, so I-B20 is never reported on top of I-B19 for
                // the same argument, matching the I-B20 prerequisite.
                continue;
            }

            // The property counts as resolvable when the node's type has it attached (or
            // inherits it) OR the type declares a relationship that grants it.
            if (context.IdToType.TryGetValue(arg.InstanceUri, out string? targetInstanceType))
            {
                // A missing PropertyUri becomes the empty string, which does not resolve, so it
                // reports as "not registered" with an empty name.
                string targetPropUri = arg.PropertyUri ?? string.Empty;
                bool propExists = propertyByUri.TryGetValue(targetPropUri, out PropertyDefinition? targetPropDef);
                bool attached = propExists
                    && targetPropDef is not null
                    && IsAttachedToType(context, targetPropDef, targetInstanceType);
                if (!attached)
                {
                    // I-B20: the property is unknown or unattached for the referenced instance.
                    string attachmentReason = !propExists
                        ? $"target property '{targetPropUri}' is not registered in the ontology"
                        : $"target property '{targetPropUri}' is not attached to type '{targetInstanceType}' " +
                          $"(the type of referenced instance '{arg.InstanceUri}')";
                    context.Report(argScope, new ValidationViolation(
                        "I-B20",
                        ValidationSeverity.Error,
                        filePath,
                        $"{entryPtr}/arguments/{argIndex}/propertyUri",
                        instanceId,
                        $"CalculatedStrategy on property '{propUri}' reads a cross-node input from " +
                        $"instance '{arg.InstanceUri}', but {attachmentReason}."));
                }
            }
        }
    }

    /// <summary>
    /// I-B22: lints <c>CalculatedStrategy</c> argument parameter references against the registered
    /// function's declared parameters. An argument must name a declared parameter either by its full
    /// predicate URI or by an unambiguous bare name; otherwise it is reported as an error. Each
    /// declared parameter that no argument binds is reported as a warning, since it defaults to
    /// null/0 at runtime. Functions unknown to the ontology are skipped, consistent with I-B9.
    /// </summary>
    private static void ValidateCalculatedArgumentParameters(
        ValidationContext context,
        PropertyStrategyEntry entry,
        string propUri,
        Scope entryScope,
        string entryPtr,
        string filePath,
        string instanceId)
    {
        if (string.IsNullOrEmpty(entry.FunctionUri))
        {
            return;
        }

        // The lookup goes to the ontology, not the FunctionRegistry. A function with a registered
        // delegate but no ontology definition gets no parameter checks.
        FunctionDefinition? function = context.Ontology.GetFunction(entry.FunctionUri);
        if (function is null)
        {
            return;
        }

        IReadOnlyList<ParameterDefinition> declared = function.Parameters ?? Array.Empty<ParameterDefinition>();
        var declaredUris = new HashSet<string>(
            declared.Select(p => p.PredicateUri), StringComparer.Ordinal);

        // Bare-name -> predicate URI, with a separate set for ambiguous names (two declared params
        // sharing a bare name). NEVER first-wins.
        var byName = new Dictionary<string, string>(StringComparer.Ordinal);
        var ambiguousNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (ParameterDefinition p in declared)
        {
            // TryAdd fails on the second occurrence of a name, so ambiguousNames gets every name
            // declared at least twice. The byName entry kept for the first occurrence is never
            // used, because the ambiguity check comes first.
            if (!byName.TryAdd(p.Name, p.PredicateUri))
            {
                ambiguousNames.Add(p.Name);
            }
        }

        string declaredParamsList = declared.Count == 0
            ? "(none — this function declares no parameters)"
            : string.Join(", ", declared.Select(p => "'" + p.PredicateUri + "'"));

        // Predicate URIs this entry actually binds (post-resolution). Used by the unbound-parameter
        // warning; only the bare-name match (which resolves to its URI) and the URI form count as
        // "bound" — ambiguous and unknown arguments do not.
        var boundUris = new HashSet<string>(StringComparer.Ordinal);

        if (entry.Arguments is not null)
        {
            for (int argIndex = 0; argIndex < entry.Arguments.Count; argIndex++)
            {
                StrategyArgumentEntry? arg = entry.Arguments[argIndex];
                if (arg is null)
                {
                    continue;
                }

                // A null parameter becomes "", which matches neither form unless a parameter is
                // declared with an empty name or URI. It is then reported as unresolved.
                string parameterRef = arg.Parameter ?? string.Empty;
                Scope argScope = entryScope.Append($"arg:{argIndex}");
                string argPtr = $"{entryPtr}/arguments/{argIndex}/parameter";

                // Two accepted forms: full predicate URI first, then bare name.
                if (declaredUris.Contains(parameterRef))
                {
                    boundUris.Add(parameterRef);
                    continue;
                }

                if (ambiguousNames.Contains(parameterRef))
                {
                    context.Report(argScope, new ValidationViolation(
                        "I-B22",
                        ValidationSeverity.Error,
                        filePath,
                        argPtr,
                        instanceId,
                        $"CalculatedStrategy on property '{propUri}' binds argument " +
                        $"parameter '{parameterRef}', which is ambiguous — function " +
                        $"'{entry.FunctionUri}' declares more than one parameter with " +
                        $"that name. Use the full parameter predicate URI. Declared " +
                        $"parameters: {declaredParamsList}."));
                }
                else if (byName.TryGetValue(parameterRef, out string? predicateUri))
                {
                    boundUris.Add(predicateUri);
                }
                else
                {
                    string? paramSuggestion = null;
                    // Suggestions are drawn from declared predicate URIs only, never from bare
                    // names.
                    string? bestCandidate = context.Suggestions.Suggest(parameterRef, declaredUris, SuggestionKind.Property);
                    if (bestCandidate is not null)
                    {
                        paramSuggestion = "Did you mean '" + bestCandidate + "'?";
                    }

                    context.Report(argScope, new ValidationViolation(
                        "I-B22",
                        ValidationSeverity.Error,
                        filePath,
                        argPtr,
                        instanceId,
                        $"CalculatedStrategy on property '{propUri}' binds argument " +
                        $"parameter '{parameterRef}', which does not resolve to any declared " +
                        $"parameter of function '{entry.FunctionUri}'. Accepted forms: the " +
                        $"bare parameter name or its full predicate URI. Declared " +
                        $"parameters: {declaredParamsList}.",
                        paramSuggestion));
                }
            }
        }

        // Warning: a declared function parameter the entry never binds defaults to null/0 at
        // runtime and commonly masks as a 0 result. Non-blocking.
        foreach (ParameterDefinition p in declared)
        {
            // An ambiguous or unresolved argument binds nothing, so its parameter also gets this
            // warning in addition to the error. Binding one parameter twice gives no report.
            if (!boundUris.Contains(p.PredicateUri))
            {
                context.Report(entryScope, new ValidationViolation(
                    "I-B22",
                    ValidationSeverity.Warning,
                    filePath,
                    entryPtr + "/arguments",
                    instanceId,
                    $"CalculatedStrategy on property '{propUri}' leaves function parameter " +
                    $"'{p.PredicateUri}' (name '{p.Name}') unbound; it defaults to null/0 " +
                    $"at runtime, which commonly makes the calculated value 0."));
            }
        }
    }

    /// <summary>
    /// Validates a ReferenceStrategy that points its declaring property at another instance's
    /// property. I-B19 when the target instance is unknown, I-B20 when the target property is
    /// unknown or not attached to the target instance's type, and I-B21 when the target's range
    /// is neither equal to nor a subclass of the declaring property's range, or when an open
    /// leaf of the value resolves to different types on the two sides.
    /// </summary>
    private void ValidateReferenceStrategyEntry(
        ValidationContext context,
        PropertyStrategyEntry entry,
        string propUri,
        PropertyDefinition owningPropertyDef,
        IReadOnlyDictionary<string, PropertyDefinition> propertyByUri,
        Scope entryScope,
        string entryPtr,
        string filePath,
        string instanceId,
        string? instanceType = null)
    {
        string? targetInstanceId = entry.InstanceUri;
        // The same placeholder rule as for cross-node arguments applies: an empty or templated
        // instanceUri is left to expand time.
        if (string.IsNullOrEmpty(targetInstanceId) || TemplatePlaceholderRegex.IsMatch(targetInstanceId))
        {
            return;
        }

        if (!context.AllExpandedIds.Contains(targetInstanceId))
        {
            // I-B19: the domain has no instance with the referenced id; the alias will resolve null.
            context.Report(entryScope, new ValidationViolation(
                "I-B19",
                ValidationSeverity.Error,
                filePath,
                entryPtr + "/instanceUri",
                instanceId,
                $"ReferenceStrategy on property '{propUri}' targets instanceUri '{targetInstanceId}', " +
                $"which does not match any expanded instance id in the domain. The alias resolves to null at runtime."));
            return;
        }

        // The target property must be attached to the alias target's type or inherited by it.
        if (!context.IdToType.TryGetValue(targetInstanceId, out string? targetInstanceType))
        {
            // A known id with no recorded type stops the check quietly; range checks need the
            // target's type.
            return;
        }

        string aliasPropUri = entry.PropertyUri ?? string.Empty;

        if (!(propertyByUri.TryGetValue(aliasPropUri, out PropertyDefinition? targetPropDef) && IsAttachedToType(context, targetPropDef, targetInstanceType)))
        {
            // This second lookup separates "not registered" from "not attached". The first
            // lookup's result is lost when the combined condition fails.
            bool propExists = propertyByUri.TryGetValue(aliasPropUri, out _);
            string attachmentReason = !propExists
                ? $"target property '{aliasPropUri}' is not registered in the ontology"
                : $"target property '{aliasPropUri}' is not attached to type '{targetInstanceType}' " +
                  $"(the type of referenced instance '{targetInstanceId}')";
            context.Report(entryScope, new ValidationViolation(
                "I-B20",
                ValidationSeverity.Error,
                filePath,
                entryPtr + "/propertyUri",
                instanceId,
                $"ReferenceStrategy on property '{propUri}' aliases a cross-node property, but {attachmentReason}."));
            return;
        }

        string owningRange = owningPropertyDef.Range;
        string targetRange = targetPropDef.Range;
        // If either side has no range, the I-B21 assignability check is skipped. The open-leaf
        // check below still runs.
        if (!string.IsNullOrEmpty(owningRange) && !string.IsNullOrEmpty(targetRange) && !RangesAgree(context, targetRange, owningRange))
        {
            context.Report(entryScope, new ValidationViolation(
                "I-B21",
                ValidationSeverity.Error,
                filePath,
                entryPtr + "/propertyUri",
                instanceId,
                $"ReferenceStrategy on property '{propUri}' (range '{owningRange}') aliases target " +
                $"property '{aliasPropUri}' whose range is '{targetRange}'; the target's range must " +
                $"be assignable to the declaring property's range."));
        }

        // When the referencing instance's type is known, every open leaf of the value must
        // resolve to the same type on both sides.
        if (!string.IsNullOrEmpty(instanceType))
        {
            (string LeafDescription, string DeclaredRange, string ObservedRange)? disagreement =
                OpenLeafDisagreement(context.Ontology, instanceType, owningPropertyDef.Uri, targetInstanceType, aliasPropUri);
            if (disagreement.HasValue)
            {
                (string leafDescription, string declaredRange, string observedRange) = disagreement.Value;
                context.Report(entryScope, new ValidationViolation(
                    "I-B21",
                    ValidationSeverity.Error,
                    filePath,
                    entryPtr + "/propertyUri",
                    instanceId,
                    $"ReferenceStrategy on property '{propUri}' of type '{instanceType}' resolves " +
                    $"{leafDescription} to '{declaredRange}', but target property '{aliasPropUri}' of type " +
                    $"'{targetInstanceType}' resolves it to '{observedRange}'. A reference is allowed only " +
                    $"when both sides resolve to the same type."));
            }
        }
    }

    /// <summary>
    /// The first open leaf (root leaf first) whose value range, as resolved for the declared
    /// (owner) side and the target value's own declared range, differs; <c>null</c> when every
    /// resolvable leaf agrees or no leaf is resolvable on both sides.
    /// </summary>
    private static (string LeafDescription, string DeclaredRange, string ObservedRange)? OpenLeafDisagreement(
        IOntologyStore ontology,
        string owningType,
        string owningPropertyUri,
        string targetType,
        string targetPropertyUri)
    {
        // Leaves come from the owning property only, in the order OpenLeaves yields them, and the
        // first disagreement found is returned. Leaves that exist only on the target are never
        // compared.
        foreach (var leaf in PropertyDeferral.OpenLeaves(ontology, owningPropertyUri))
        {
            string? declared = ResolveLeaf(ontology, owningType, owningPropertyUri, leaf.Path);
            string? observed = ResolveLeaf(ontology, targetType, targetPropertyUri, leaf.Path);
            // A leaf that resolves on just one side is treated as agreeing, so missing overrides
            // never raise I-B21.
            if (declared is not null && observed is not null && !string.Equals(declared, observed, StringComparison.Ordinal))
            {
                string description = leaf.Path.Length == 0 ? "the value" : $"'{leaf.Path}'";
                return (description, ToCurie(declared), ToCurie(observed));
            }
        }

        return null;
    }

    private static string? ResolveLeaf(IOntologyStore ontology, string typeUri, string propertyUri, string path)
    {
        if (path.Length == 0)
        {
            // The empty path stands for the root value, which is resolved through the scalar
            // range. Any other path is looked up as a field-type override of the compound range.
            return ontology.GetEffectiveScalarRange(typeUri, propertyUri);
        }

        CompoundRangeSpec? spec = ontology.GetEffectiveCompoundRange(typeUri, propertyUri);
        return spec is not null && spec.FieldTypeOverrides.TryGetValue(path, out string? observed) ? observed : null;
    }

    private static string ToCurie(string uri)
    {
        const string xsdNamespace = "http://www.w3.org/2001/XMLSchema#";
        return uri.StartsWith(xsdNamespace, StringComparison.Ordinal) ? "xsd:" + uri[xsdNamespace.Length..] : uri;
    }

    /// <summary>
    /// The target range must be equal to, or a subclass of, the owning range. Assignability runs
    /// one way: a wider target is rejected.
    /// </summary>
    private static bool RangesAgree(ValidationContext context, string targetRange, string owningRange) =>
        string.Equals(targetRange, owningRange, StringComparison.Ordinal)
        || context.IsSubClassOf(targetRange, owningRange);

    /// <summary>
    /// Attachment presence: the instance's type is (a subclass of) one of the property's
    /// attached types, or the property is <em>granted</em> by the relationship registered
    /// under the instance's type (<c>Properties</c> membership).
    /// </summary>
    private static bool IsAttachedToType(
        ValidationContext context,
        PropertyDefinition propertyDef,
        string instanceType)
    {
        // IsSubClassOf is called with the instance type first, so a supertype instance does not
        // gain a property attached only to its subtype.
        if (propertyDef.AttachedTypes.Any(d => context.IsSubClassOf(instanceType, d)))
        {
            return true;
        }

        // Relationships are looked up under the instance type itself. Unlike declared attachments,
        // a relationship grant on a supertype does not carry down.
        return context.RelationshipByUri.TryGetValue(instanceType, out RelationshipDefinition? relationship)
            && relationship.Properties.Contains(propertyDef.Uri, StringComparer.Ordinal);
    }

    /// <summary>
    /// Composed-strategy modeling errors — composition resolves per field, and it must act
    /// on a data type.
    /// I-B16 (error): the declared range (possibly overridden per instance) is not a
    /// compound data type, so hierarchical composition has nothing to resolve.
    /// I-B15 (error): a sub-strategy keys a member that is not a field of the compound.
    /// I-B4 (error): a member <c>StaticStrategy</c> literal does not match its field's
    /// declared type.
    /// I-B18 (error): two entries on one member share a <c>validFrom</c>.
    /// I-B17 (error): a member has more than one <c>CompositeStrategy</c> entry.
    /// </summary>
    private void ValidateCompositeEntry(
        ValidationContext context,
        string propUri,
        PropertyDefinition propertyDef,
        PropertyStrategyEntry entry,
        Scope entryScope,
        string basePtr,
        string filePath,
        string instanceId,
        string? instanceType = null)
    {
        Dictionary<string, List<PropertyStrategyEntry>>? members = entry.Members;
        if (members is null || members.Count == 0)
        {
            return;
        }

        // Ontology defaults first, per-instance overrides win: the instance's effective
        // compound range and its pins decide which value type each member selects.
        CompoundRangeSpec? ontologySpec = propertyDef.CompoundRange ?? context.Ontology.GetCompoundRange(propUri);
        // A declared range that is not a compound type leaves this null, and the fallback below
        // does not apply. That case is reported as I-B16.
        CompoundPropertyType? declaredRangeCompound = !string.IsNullOrEmpty(propertyDef.Range)
            ? context.Ontology.GetCompoundType(propertyDef.Range)
            : null;
        // Without a declared range, fall back to the compound range spec's base compound.
        if (declaredRangeCompound is null && string.IsNullOrEmpty(propertyDef.Range) && ontologySpec is not null)
        {
            // The base compound is used only when no Range is declared at all. An explicit scalar
            // range is never replaced by the spec.
            declaredRangeCompound = context.Ontology.GetCompoundType(ontologySpec.BaseCompoundUri);
        }

        if (declaredRangeCompound is null)
        {
            // No compound data type resolved: report the actual range class.
            ReportCompositeNeedsDataType(context, entryScope, propUri, DescribeNonDataTypeRange(propertyDef, ontologySpec), basePtr, filePath, instanceId);
            return;
        }

        CompoundRangeSpec? instanceSpec = string.IsNullOrEmpty(instanceType)
            ? null
            : context.Ontology.GetEffectiveCompoundRange(instanceType, propUri);
        // Pins from the instance's effective range replace the ontology pins entirely when the
        // instance spec exists. They are not merged per field.
        ValidateCompositeMembers(context, declaredRangeCompound, propertyDef.Range ?? ontologySpec?.BaseCompoundUri ?? declaredRangeCompound.Uri, instanceSpec?.FieldTypeOverrides ?? ontologySpec?.FieldTypeOverrides, "", members,
            entryScope, basePtr, filePath, instanceId);
    }

    /// <summary>
    /// Recursive member validation. <paramref name="pathPrefix"/> carries the nested
    /// member path relative to the top-level compound (<c>""</c> at the top), matching
    /// <see cref="PropertyStrategyEntry.Members"/>'s nesting keys; per-member
    /// range pins are looked up against the full path.
    /// </summary>
    private void ValidateCompositeMembers(
        ValidationContext context,
        CompoundPropertyType compound,
        string rangeLabel,
        IReadOnlyDictionary<string, string>? pins,
        string pathPrefix,
        Dictionary<string, List<PropertyStrategyEntry>> members,
        Scope entryScope,
        string basePtr,
        string filePath,
        string instanceId)
    {
        // Fields with an empty property URI cannot be keyed by members and are dropped. When two
        // fields share a URI, the first one is kept.
        var fieldByUri = compound.Fields
            .Where(f => !string.IsNullOrEmpty(f.PropertyUri))
            .GroupBy(f => f.PropertyUri, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach ((string memberUri, List<PropertyStrategyEntry> memberEntries) in members)
        {
            string memberPointer = basePtr + "/members/" + memberUri;
            Scope memberScope = entryScope.Append("member:" + memberUri);

            if (!fieldByUri.TryGetValue(memberUri, out CompoundField? field))
            {
                context.Report(memberScope, new ValidationViolation(
                    "I-B15",
                    ValidationSeverity.Error,
                    filePath,
                    memberPointer,
                    instanceId,
                    $"Composite member '{memberUri}' is not a field of data type '{rangeLabel}'."));
                continue;
            }

            if (memberEntries is null)
            {
                continue;
            }

            // Pin paths use field names joined by '.', while members are keyed by property URI.
            // Example: field "flow" nested under "inlet" is pinned at "inlet.flow".
            string memberPath = pathPrefix + field.Name;
            string memberRange = pins is not null && pins.TryGetValue(memberPath, out string? pinned)
                ? pinned
                : field.TypeUri;
            // Nesting is decided by the field's own type, not the pinned range. A pin can change
            // what a static literal is checked against, but not whether a composite is allowed.
            CompoundPropertyType? memberRangeCompound = string.IsNullOrEmpty(field.TypeUri)
                ? null
                : context.Ontology.GetCompoundType(field.TypeUri);

            // The validFrom duplicate check covers all entries of a member, of every strategy
            // type.
            DetectOverlappingValidFrom(context, memberScope, memberEntries, memberUri, memberPointer, filePath, instanceId);

            int compositeEntryCount = memberEntries.Count(en => en?.Type == "CompositeStrategy");
            if (compositeEntryCount > 1)
            {
                context.Report(memberScope, new ValidationViolation(
                    "I-B17",
                    ValidationSeverity.Error,
                    filePath,
                    memberPointer,
                    instanceId,
                    $"CompositeStrategy member '{memberUri}' has {compositeEntryCount} " +
                    $"CompositeStrategy entries; at most one is allowed."));
            }

            for (int entryIndex = 0; entryIndex < memberEntries.Count; entryIndex++)
            {
                PropertyStrategyEntry? def = memberEntries[entryIndex];
                if (def is null)
                {
                    continue;
                }

                string entryPointer = $"{memberPointer}/{entryIndex}";
                Scope defScope = memberScope.Append($"entry:{entryIndex}");

                // A member URI with no property definition skips the literal check. The field does
                // exist, since I-B15 passed.
                if (def.Type == "StaticStrategy" && def.Value is not null
                    && context.PropertyByUri.TryGetValue(memberUri, out PropertyDefinition? memberDef))
                {
                    string? mismatch = StaticLiteralRangeChecker.CheckStaticLiteral(
                        _ontology, memberUri, memberDef with { Range = memberRange }, def.Value, null);
                    if (mismatch is not null)
                    {
                        context.Report(defScope, new ValidationViolation(
                            "I-B4",
                            ValidationSeverity.Error,
                            filePath,
                            entryPointer + "/value",
                            instanceId,
                            mismatch));
                    }
                }

                if (def.Type == "CompositeStrategy")
                {
                    if (memberRangeCompound is null)
                    {
                        ReportCompositeNeedsDataType(context, defScope, memberUri,
                            string.IsNullOrEmpty(memberRange) ? "unranged" :
                            XsdTypes.IsKnownXsdPrimitive(memberRange) ? "a scalar" : "not a data type",
                            entryPointer, filePath, instanceId);
                    }
                    else if (def.Members is not null && def.Members.Count > 0)
                    {
                        // The nested label is the field's type URI, and the same pins dictionary
                        // is passed on with the longer path prefix, so deeper pins are found by
                        // full path.
                        ValidateCompositeMembers(context, memberRangeCompound, field.TypeUri, pins, memberPath + ".", def.Members,
                            defScope, entryPointer, filePath, instanceId);
                    }
                }
            }
        }
    }

    /// <summary>Reports I-B16: a Composed strategy whose property range is not a compound data type.</summary>
    private static void ReportCompositeNeedsDataType(
        ValidationContext context,
        Scope scope,
        string propertyUri,
        string rangeDescription,
        string pointer,
        string filePath,
        string instanceId) =>
        context.Report(scope, new ValidationViolation(
            "I-B16",
            ValidationSeverity.Error,
            filePath,
            pointer,
            instanceId,
            $"The Composed strategy needs a data-type value; '{propertyUri}' is {rangeDescription}."));

    /// <summary>Names the actual range class for the I-B16 message.</summary>
    private static string DescribeNonDataTypeRange(PropertyDefinition propertyDef, CompoundRangeSpec? spec)
    {
        // A union is reported before anything else, even when a Range is set.
        if (propertyDef.UnionMembers is { Count: > 0 })
        {
            return "a one-of union";
        }

        if (string.IsNullOrEmpty(propertyDef.Range) && spec is null)
        {
            return "unranged";
        }

        return XsdTypes.IsKnownXsdPrimitive(propertyDef.Range ?? "") ? "a scalar" : "not a data type";
    }

    /// <summary>
    /// I-B18: two entries on one member sharing a <c>validFrom</c> cannot partition the time axis
    /// into non-overlapping intervals. Each duplicated instant is reported once.
    /// </summary>
    private static void DetectOverlappingValidFrom(
        ValidationContext context,
        Scope scope,
        List<PropertyStrategyEntry> entries,
        string memberUri,
        string memberPointer,
        string filePath,
        string instanceId)
    {
        var seenTicks = new HashSet<long>();
        var dupReportedTicks = new HashSet<long>();
        foreach (PropertyStrategyEntry? entry in entries)
        {
            if (entry is null)
            {
                continue;
            }

            long ticks = ParseValidFromTicks(entry.ValidFrom);
            // The first Add records the instant. The second Add succeeds only the first time a
            // repeat is seen, so three entries sharing one instant produce one I-B18, not two.
            if (!seenTicks.Add(ticks) && dupReportedTicks.Add(ticks))
            {
                // The message shows the raw text of the entry that triggered the repeat. For an
                // unparseable value this is that text, not the instant it was bucketed into.
                string shownFromInstant = string.IsNullOrEmpty(entry.ValidFrom) ? "(epoch / unspecified)" : entry.ValidFrom;
                context.Report(scope, new ValidationViolation(
                    "I-B18",
                    ValidationSeverity.Error,
                    filePath,
                    memberPointer,
                    instanceId,
                    $"CompositeStrategy member '{memberUri}' has overlapping strategy " +
                    $"intervals: more than one entry shares validFrom {shownFromInstant}. Each " +
                    $"interval must start at a distinct validFrom."));
            }
        }
    }

    /// <summary>Parses a <c>validFrom</c> ISO-8601 instant to UTC ticks; empty / unparseable values map to <see cref="DateTime.MinValue"/>.</summary>
    private static long ParseValidFromTicks(string? validFrom)
    {
        if (string.IsNullOrEmpty(validFrom))
        {
            // An empty validFrom maps to DateTime.MinValue, so an entry with no validFrom collides
            // with one whose validFrom is explicitly the minimum instant, and both count as
            // starting at the same point for I-B18.
            return DateTime.MinValue.Ticks;
        }

        // AssumeUniversal treats an instant with no offset as UTC, and AdjustToUniversal converts
        // offset instants to UTC. So "2024-01-01T01:00:00+01:00" and "2024-01-01T00:00:00Z" yield
        // equal ticks and are flagged as duplicates.
        if (DateTime.TryParse(
            validFrom,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTime dt))
        {
            return dt.Ticks;
        }

        // An unparseable validFrom also maps to DateTime.MinValue. Two unparseable strings, or one
        // unparseable and one empty, are therefore reported as overlapping even when the text
        // differs.
        return DateTime.MinValue.Ticks;
    }

    /// <summary>Local fragment of an ontology URI (after '#', '/', or ':') for brief diagnostics.</summary>
    private static string LocalName(string uri)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return uri;
        }

        int i = uri.LastIndexOfAny(new[] { ':', '/', '#' });
        // A trailing separator, or no separator at all, returns the URI unchanged. Example:
        // "ex:Pump" gives "Pump", and "ex#" stays "ex#".
        return i < 0 || i + 1 >= uri.Length ? uri : uri[(i + 1)..];
    }
}
