/*
 * Runs format-phase checks over every instance map file: for each definition, it compiles each
 * transform's regex and checks that RowsetTemplate map entries hold a parsable column reference.
 * Apply builds a file scope, then a `def:{di}` scope for each definition, and passes both to the
 * two check methods, which report through the shared context. These scope prefixes matter because
 * InstanceTransformsSemanticRules skips any file where this phase has already fired.
 */
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Instance-phase structural checks for the per-source transformation
/// pipeline (§26.1) and the RowsetTemplate mapping grammar
/// (<c>[source.column]</c>).
///
/// <para>I-A10 — every <c>transforms.&lt;cap&gt;.&lt;name&gt;.regex</c>
/// MUST be a valid .NET <see cref="System.Text.RegularExpressions.Regex"/>
/// pattern. Compile failures surface as <c>I-A10</c> violations with
/// the specific .NET parse error attached.</para>
///
/// <para>I-A11 — in <b>RowsetTemplate</b> mode, every
/// <c>MapEntry.data</c> MUST contain at least one
/// <c>[source.column]</c> reference (§26.2). In other modes
/// these checks don't apply.</para>
///
/// <para>Path scheme matches <see cref="InstanceMapFormatRules"/> —
/// <c>/{i}/sources/{cap}/transforms/{name}/...</c>.</para>
/// </summary>
public sealed class InstanceTransformsFormatRules : IValidationRule
{
    private static readonly IReadOnlyCollection<string> _ruleIds = new[] { "I-A10", "I-A11" };

    public ValidationPhase Phase => ValidationPhase.InstanceFormat;
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    public void Apply(ValidationContext context)
    {
        foreach (var fileName in context.InstanceMapFiles)
        {
            var filePath = $"instances/{fileName}.map.json";
            var fileScope = Scope.ForFile(filePath);
            // Assumes every name in InstanceMapFiles has an entry in DefsByFile.
            var defs = context.DefsByFile[fileName];
            for (int di = 0; di < defs.Count; di++)
            {
                var def = defs[di];
                // The definition's index is used both in the scope key and in the JSON pointer, so
                // a report lines up with the array position in the file.
                var defScope = fileScope.Append($"def:{di}");
                ValidateRegexes_IA10(context, def, di, filePath, defScope);
                ValidateMapDataReferences_IA11(context, def, di, filePath, defScope);
            }
        }
    }

    // ---- I-A10 ----

    private static void ValidateRegexes_IA10(
        ValidationContext context, InstanceMapDefinition def,
        int di, string filePath, Scope defScope)
    {
        // A definition with no sources, or an empty sources map, has nothing to compile.
        if (def.Sources is null || def.Sources.Count == 0) return;
        foreach (var (cap, src) in def.Sources)
        {
            if (src?.Transforms is null || src.Transforms.Count == 0) continue;
            var srcScope = defScope.Append($"source:{cap}");
            foreach (var (tName, tx) in src.Transforms)
            {
                // Transforms without a regex are skipped here; they may still be subject to the
                // semantic column checks.
                if (tx?.Regex is null) continue;
                // The Regex constructor throws ArgumentException (including its parse-error
                // subclass) on a bad pattern, so each transform gets at most one I-A10 report,
                // carrying the first error .NET found.
                try
                {
                    // Just compile to surface syntax errors.
                    _ = new System.Text.RegularExpressions.Regex(tx.Regex);
                }
                catch (System.ArgumentException ex)
                {
                    // The transform name is appended to the scope so every failing transform is
                    // tracked separately under its source.
                    context.Report(srcScope.Append($"transform:{tName}"), new ValidationViolation(
                        RuleId: "I-A10", Severity: ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: $"/{di}/sources/{cap}/transforms/{tName}/regex",
                        InstanceId: def.Id,
                        Message: $"transforms.{cap}.{tName} regex syntax error: {ex.Message}"));
                }
            }
        }
    }

    // ---- I-A11 ----

    private static void ValidateMapDataReferences_IA11(
        ValidationContext context, InstanceMapDefinition def,
        int di, string filePath, Scope defScope)
    {
        // Only enforced in RowsetTemplate mode.
        if (InstanceMapExpander.DetectMode(def) != InstanceMapMode.RowsetTemplate) return;
        // A missing or empty map produces no I-A11 reports even in RowsetTemplate mode.
        if (def.Map is null || def.Map.Count == 0) return;

        for (int mi = 0; mi < def.Map.Count; mi++)
        {
            var entry = def.Map[mi];
            var entryScope = defScope.Append($"map:{mi}");
            var pointer = $"/{di}/map/{mi}/data";

            // The three checks run from cheapest to strictest, and each failure ends with
            // continue, so an entry gets at most one I-A11 violation. For example, data "fixed"
            // passes the empty check, fails ContainsReference, and is reported with its value
            // quoted.
            if (string.IsNullOrEmpty(entry.Data))
            {
                context.Report(entryScope, new ValidationViolation(
                    RuleId: "I-A11", Severity: ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    InstanceId: def.Id,
                    Message: $"map[{mi}].data must reference a source column via " +
                             "[source.column] syntax in RowsetTemplate mode (was empty)."));
                continue;
            }

            if (!MapDataReferenceParser.ContainsReference(entry.Data))
            {
                context.Report(entryScope, new ValidationViolation(
                    RuleId: "I-A11", Severity: ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    InstanceId: def.Id,
                    Message: $"map[{mi}].data must reference a source column via " +
                             $"[source.column] syntax in RowsetTemplate mode (was: '{entry.Data}')."));
                continue;
            }

            // Verify the syntax parses cleanly.
            try
            {
                // ContainsReference only shows that some reference is present. Tokenise parses the
                // whole string, so malformed text around a valid reference still surfaces here as
                // a FormatException.
                _ = MapDataReferenceParser.Tokenise(entry.Data);
            }
            catch (FormatException ex)
            {
                context.Report(entryScope, new ValidationViolation(
                    RuleId: "I-A11", Severity: ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    InstanceId: def.Id,
                    Message: $"map[{mi}].data parse error: {ex.Message}"));
            }
        }
    }
}
