using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Instance-phase semantic checks for the per-source transformation
/// pipeline (§26.1) and the RowsetTemplate mapping (<c>[source.column]</c> grammar).
///
/// <list type="bullet">
///   <item><b>I-B10</b> — <c>source.bindingPath</c> must be a
///         connector-advertised path (concrete or template
///         <c>{name}</c>).</item>
///   <item><b>I-B11</b> — every transform target column must exist
///         in the rowset emitted by that source's connector.</item>
///   <item><b>I-B12</b> — a transform's capture-group name MUST
///         NOT collide with a original column emitted by the
///         connector. (Derived capture columns may collide among
///         themselves — see I-B13 for that.)</item>
///   <item><b>I-B13</b> — two derived transforms on the same
///         source MUST NOT produce capture-group columns with the
///         same name.</item>
///   <item><b>I-B14</b> — every <c>[cap.column]</c> reference in
///         a <c>MapEntry.data</c> expression must resolve to a
///         connector-emitted column OR a transform-produced
///         capture group on the named source.</item>
/// </list>
///
/// Schema introspection is OPTIONAL — if no introspector is wired
/// these rules become no-ops on the schema-side checks but I-B10
/// still validates registry resolvability. The structural-only
/// checks in <see cref="InstanceTransformsFormatRules"/> remain in
/// force.
/// </summary>
public sealed class InstanceTransformsSemanticRules : IValidationRule
{
    private static readonly IReadOnlyCollection<string> _ruleIds =
        new[] { "I-B10", "I-B11", "I-B12", "I-B13", "I-B14" };
    /// <summary>
    /// Prerequisites tell the pipeline to hold back I-B11 to I-B14 on a scope where I-B10 already
    /// fired, so an unresolvable binding path is not followed by a cascade of column errors.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> _prerequisites =
        new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
        {
            // These all depend on the connector registry resolving
            // the binding path, which is the I-B10 result.
            ["I-B11"] = new[] { "I-B10" },
            ["I-B12"] = new[] { "I-B10" },
            ["I-B13"] = new[] { "I-B10" },
            ["I-B14"] = new[] { "I-B10" },
        };

    private readonly IConnectorRegistry _registry;

    public InstanceTransformsSemanticRules(IConnectorRegistry registry)
    {
        _registry = registry;
    }

    public ValidationPhase Phase => ValidationPhase.InstanceSemantic;
    public IReadOnlyCollection<string> RuleIds => _ruleIds;
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Prerequisites => _prerequisites;

    public void Apply(ValidationContext context)
    {
        // With no registry even I-B10 cannot run, so the whole rule is a no-op.
        if (_registry is null) return;

        var introspector = context.SchemaIntrospector;

        foreach (var fileName in context.InstanceMapFiles)
        {
            var filePath = $"instances/{fileName}.map.json";
            var fileScope = Scope.ForFile(filePath);

            // Skip the instance map file if its format-phase rules
            // already fired this pass — schema-aware checks on a
            // half-valid file would just produce confusing
            // double-reports.
            if (context.HasFiredFromPhaseAtPrefix(
                    fileScope, ValidationPhase.InstanceFormat))
                continue;

            var defs = context.DefsByFile[fileName];
            for (int di = 0; di < defs.Count; di++)
            {
                var def = defs[di];
                // Sourceless definitions are skipped; any map references they hold are therefore
                // not checked against sources here.
                if (def.Sources is null || def.Sources.Count == 0) continue;

                var defScope = fileScope.Append($"def:{di}");

                // Per-source: cache the emitted plus derived columns
                // so the I-B14 cross-source check below can use them.
                var bindingByCap = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

                foreach (var (cap, src) in def.Sources)
                {
                    // A source with no binding path is skipped and never enters bindingByCap, so
                    // map references to it are later reported as undeclared.
                    if (src is null || string.IsNullOrEmpty(src.BindingPath))
                        continue;

                    var srcScope = defScope.Append($"source:{cap}");

                    // I-B10 — the bindingPath must match a
                    // registered connector descriptor.
                    if (!_registry.TryResolve(src.BindingPath, out var route))
                    {
                        context.Report(srcScope, new ValidationViolation(
                            RuleId: "I-B10", Severity: ValidationSeverity.Error,
                            FilePath: filePath,
                            JsonPointer: $"/{di}/sources/{cap}/bindingPath",
                            InstanceId: def.Id,
                            Message: $"sources.{cap}.bindingPath '{src.BindingPath}' " +
                                     "is not advertised by any connector.",
                            Suggestion: "Check that the connector is enabled and its descriptor advertises " +
                                 "this binding path or matches a template."));
                        // An unresolved source is left out of bindingByCap; I-B14 relies on the
                        // HasFiredAtPrefix check to avoid reporting its references a second time.
                        continue;
                    }

                    // Without an introspector only I-B10 runs; the column-level rules need the
                    // emitted schema.
                    if (introspector is null) continue;

                    var schema = introspector.GetSchema(src.BindingPath);
                    var schemaNames = new HashSet<string>(
                        schema.Select(c => c.Name), StringComparer.Ordinal);
                    var derivedNames = new HashSet<string>(StringComparer.Ordinal);
                    var firstDerivedProducer = new Dictionary<string, string>(StringComparer.Ordinal);

                    if (src.Transforms is not null)
                    {
                        // The transform key is the source column it reads from, so I-B11 checks
                        // the key itself against the schema.
                        foreach (var (tName, tx) in src.Transforms)
                        {
                            var txScope = srcScope.Append($"transform:{tName}");

                            // I-B11 — source column must exist in schema.
                            if (!schemaNames.Contains(tName))
                            {
                                var available = string.Join(", ", schemaNames);
                                context.Report(txScope, new ValidationViolation(
                                    RuleId: "I-B11", Severity: ValidationSeverity.Error,
                                    FilePath: filePath,
                                    JsonPointer: $"/{di}/sources/{cap}/transforms/{tName}",
                                    InstanceId: def.Id,
                                    Message: $"transforms.{cap}.{tName}: column '{tName}' " +
                                             $"not present in rowset emitted by '{src.BindingPath}'. " +
                                             $"Available columns: {available}."));
                                // A transform on a missing column adds no captures, so later
                                // references to its groups also fail I-B14.
                                continue;
                            }

                            // I-B12 / I-B13 require a regex to
                            // produce capture groups; if there's
                            // none, no contribution to derived set.
                            if (tx?.Regex is null) continue;

                            System.Text.RegularExpressions.Regex rx;
                            // The regex is recompiled here; a pattern that fails to compile is
                            // skipped silently because I-A10 already reported it.
                            try { rx = new System.Text.RegularExpressions.Regex(tx.Regex); }
                            catch (ArgumentException) { continue; /* I-A10 covers syntax errors */ }

                            foreach (var gname in RegexCaptures.EnumerateNamed(rx))
                            {
                                // I-B12 — capture group must not
                                // collide with an original column.
                                if (schemaNames.Contains(gname))
                                {
                                    context.Report(txScope, new ValidationViolation(
                                        RuleId: "I-B12", Severity: ValidationSeverity.Error,
                                        FilePath: filePath,
                                        JsonPointer: $"/{di}/sources/{cap}/transforms/{tName}/regex",
                                        InstanceId: def.Id,
                                        Message: $"transforms.{cap}.{tName} capture group " +
                                                 $"'{gname}' collides with column '{gname}' " +
                                                 $"emitted by connector at binding path " +
                                                 $"'{src.BindingPath}'. Rename the capture group or " +
                                                 "remove the conflicting transform."));
                                    // A group that shadows an emitted column is kept out of
                                    // derivedNames, so it cannot also trigger I-B13.
                                    continue;
                                }

                                // I-B13 — derived name must be unique
                                // across the same source's
                                // transforms.
                                if (!derivedNames.Add(gname))
                                {
                                    // Always present: the name was recorded when derivedNames
                                    // first accepted it.
                                    var firstProducer = firstDerivedProducer[gname];
                                    context.Report(txScope, new ValidationViolation(
                                        RuleId: "I-B13", Severity: ValidationSeverity.Error,
                                        FilePath: filePath,
                                        JsonPointer: $"/{di}/sources/{cap}/transforms/" +
                                                     $"{tName}/regex",
                                        InstanceId: def.Id,
                                        Message: $"transforms.{cap}.{firstProducer} and " +
                                                 $"transforms.{cap}.{tName} both produce a " +
                                                 $"capture group named '{gname}'. Rename one of them."));
                                    continue;
                                }
                                firstDerivedProducer[gname] = tName;
                            }
                        }
                    }

                    // Derived names are disjoint from schema columns after I-B12, so the union is
                    // the full set a map reference may name.
                    var combined = new HashSet<string>(schemaNames, StringComparer.Ordinal);
                    foreach (var n in derivedNames) combined.Add(n);
                    bindingByCap[cap] = combined;
                }

                // I-B14 — MapEntry.data column references must
                // resolve to a connector-emitted or transform-
                // produced column on the named source. Only enforced
                // when introspection is wired.
                if (introspector is not null && def.Map is not null)
                {
                    for (int mi = 0; mi < def.Map.Count; mi++)
                    {
                        var entry = def.Map[mi];
                        if (string.IsNullOrEmpty(entry.Data)) continue;
                        var refScope = defScope.Append($"map:{mi}");
                        foreach (var (cap, col) in MapDataReferenceParser.References(entry.Data))
                        {
                            // The source scope is rebuilt to match the one I-B10 reported on, so
                            // this prefix check finds that earlier violation.
                            var colScope = defScope.Append($"source:{cap}");
                            if (context.HasFiredAtPrefix(colScope, "I-B10"))
                                continue; // already reported above

                            // A source missing here is either undeclared or had no binding path;
                            // both are reported as undeclared.
                            if (!bindingByCap.TryGetValue(cap, out var cols))
                            {
                                var ctx = string.Join(", ", def.Sources.Keys);
                                context.Report(refScope, new ValidationViolation(
                                    RuleId: "I-B14", Severity: ValidationSeverity.Error,
                                    FilePath: filePath,
                                    JsonPointer: $"/{di}/map/{mi}/data",
                                    InstanceId: def.Id,
                                    Message: $"map[{mi}].data references undeclared source " +
                                             $"'[{cap}.{col}]'. Available sources: {ctx}."));
                                continue;
                            }

                            if (!cols.Contains(col))
                            {
                                var ctx = string.Join(", ", cols);
                                context.Report(refScope, new ValidationViolation(
                                    RuleId: "I-B14", Severity: ValidationSeverity.Error,
                                    FilePath: filePath,
                                    JsonPointer: $"/{di}/map/{mi}/data",
                                    InstanceId: def.Id,
                                    Message: $"map[{mi}].data references column '[{cap}.{col}]' " +
                                             $"but '{col}' is not a connector-emitted column or a " +
                                             $"declared capture on source '{cap}'. Available: {ctx}."));
                            }
                        }
                    }
                }
            }
        }
    }
}
