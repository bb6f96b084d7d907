/*
 * Checks the instance map files for format errors. It first reads each file's raw text and checks
 * it parses as a JSON array (I-A1), recording the stems of files that fail. It then checks
 * instance ids for uniqueness across all files (I-A3). After that it walks each remaining file's
 * typed definitions from the store, applying the per-entry checks (I-A2, I-A4 to I-A9) in a fixed
 * order. Every check appends to one shared violation list, which Apply routes to file or pass
 * scope and Validate wraps as a result. I-A1 must run before the per-file loop, because the set of
 * failed stems it returns decides which files that loop skips.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;
using JsonException = System.Text.Json.JsonException;
using StringComparer = System.StringComparer;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Phase 3 validation rules for Atlas instance content (instances/*.map.json).
/// Implements rules I-A1 through I-A9.
///
/// Violations that carry a FilePath (including the cross-file rule I-A3, which is
/// attributed to the first participating file) are reported at file scope;
/// violations without a FilePath are reported at <see cref="Scope.Pass"/>.
///
/// <see cref="Validate"/> runs the same rule set and returns the violations
/// as a <see cref="ValidationResult"/>.
/// </summary>
public sealed class InstanceFormatRules : IValidationRule
{
    /// <summary>
    /// Required prefix for every property key under I-A4; keys are compared to it ordinally, so the
    /// case must match exactly.
    /// </summary>
    private const string OntologyUriPrefix = "urn:atlas:ontology:";

    /// <summary>
    /// Exposed through RuleIds; it holds nine ids, one per rule this class reports.
    /// </summary>
    private static readonly IReadOnlyCollection<string> _ruleIds =
    [
        "I-A1", "I-A2", "I-A3", "I-A4", "I-A5",
        "I-A6", "I-A7", "I-A8", "I-A9"
    ];

    /// <summary>
    /// The only strategy type names I-A5 accepts; the ordinal comparer rejects case variants such
    /// as "staticStrategy".
    /// </summary>
    private static readonly HashSet<string> AllowedStrategyTypes = new(StringComparer.Ordinal)
    {
        "StaticStrategy", "BoundStrategy", "CalculatedStrategy", "NullStrategy", "CompositeStrategy", "ReferenceStrategy"
    };

    /// <summary>
    /// Matches a list of name-times-count items such as "A*5, B*3": each name starts with a letter,
    /// and whitespace is allowed only after a comma, not around '*'.
    /// </summary>
    private static readonly Regex StringMultiplierRegex_IA7 = new(
        @"^([a-zA-Z][a-zA-Z0-9]*\*\d+)(,\s*[a-zA-Z][a-zA-Z0-9]*\*\d+)*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches numeric multipliers such as "2.5*3,-1*2"; the value may be negative or decimal, but
    /// the count must be whole digits.
    /// </summary>
    private static readonly Regex NumberMultiplierRegex_IA7 = new(
        @"^(-?\d+(\.\d+)?\*\d+)(,\s*-?\d+(\.\d+)?\*\d+)*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches one or more ranges with an optional step, such as "1-10", "1-10/2" or "-5--1,
    /// 20-30/5"; the first '-' after a number acts as the range separator.
    /// </summary>
    private static readonly Regex NumberRangeRegex_IA7 = new(
        @"^((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?)(,\s*((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?))*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a plain list of numbers such as "1, 2.5, -3"; a single number also matches.
    /// </summary>
    private static readonly Regex NumericCsvRegex_IA7 = new(
        @"^-?\d+(\.\d+)?(,\s*-?\d+(\.\d+)?)*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Finds placeholders such as "[Floor]" or "[Floor, 2]"; group 1 captures only the word before
    /// any comma, so both examples yield "Floor".
    /// </summary>
    private static readonly Regex InstanceIdPlaceholderRegex = new(
        @"\[(\w+)(?:,\s*[^\]]+)?\]",
        RegexOptions.Compiled);

    private readonly IInstanceMapStore _instanceMaps;

    public InstanceFormatRules(IInstanceMapStore instanceMaps)
    {
        // The store is the only source of files and definitions, so a missing store is rejected at
        // construction.
        _instanceMaps = instanceMaps ?? throw new ArgumentNullException(nameof(instanceMaps));
    }

    public ValidationPhase Phase => ValidationPhase.InstanceFormat;
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    public void Apply(ValidationContext context)
    {
        // The full violation list is built before anything is reported, so reporting order follows
        // production order: I-A1, then I-A3, then the per-file rules.
        foreach (var v in ProduceViolations())
        {
            // Violations with a FilePath report at file scope;
            // those without one report at Pass scope.
            var filePath = !string.IsNullOrEmpty(v.FilePath) ? Scope.ForFile(v.FilePath!) : Scope.Pass;
            context.Report(filePath, v);
        }
    }

    /// <summary>
    /// Each call rebuilds the violations from scratch, so the raw files are read again and the
    /// store is queried again.
    /// </summary>
    internal ValidationResult Validate()
        => new(ProduceViolations());

    private List<ValidationViolation> ProduceViolations()
    {
        var violations = new List<ValidationViolation>();
        // The returned stems gate the per-file loop below, so this call has to come first.
        var rawByteParseFailedFiles = ValidateRawBytes_IA1(violations);
        // I-A3 is not gated by I-A1: ids from a file whose raw text failed to parse still count
        // toward duplicates, using whatever rows the store holds for it.
        ValidateIdUniqueness_IA3(violations);

        foreach (var fileId in _instanceMaps.GetFiles())
        {
            // Skip I-A2 and I-A4..I-A9 on this file when I-A1 already failed:
            // the typed store rows in a malformed file cannot be trusted.
            if (rawByteParseFailedFiles.Contains(fileId)) continue;

            // Uses the same "instances/<stem>.map.json" form as I-A1 and I-A3, so all of a file's
            // violations land in one file scope.
            var filePath = $"instances/{fileId}.map.json";
            // Copied into a list for indexed access; the position becomes the array index in every
            // JSON pointer for this entry.
            var definitions = new List<InstanceMapDefinition>(_instanceMaps.GetInstanceMaps(fileId));

            for (var instanceIdx = 0; instanceIdx < definitions.Count; instanceIdx++)
            {
                var def = definitions[instanceIdx];

                ValidateRequiredEntryFields_IA2(def, instanceIdx, filePath, violations);

                var rows = def.Map;
                // I-A7 row checks are skipped for definitions detected as rowset templates. I-A8
                // still reads their map[] names below.
                if (rows != null && rows.Count > 0
                    && InstanceMapExpander.DetectMode(def) != InstanceMapMode.RowsetTemplate)
                {
                    for (var rowIdx = 0; rowIdx < def.Map.Count; rowIdx++)
                        ValidateMapEntry_IA7(def.Map[rowIdx], instanceIdx, rowIdx, filePath, def.Id, violations);
                }

                // I-A8 and I-A9 run for every definition, whether or not it has map rows.
                ValidateTemplateVariables_IA8(def, instanceIdx, filePath, violations);
                ValidateRelationshipEndpoints_IA9(def, instanceIdx, filePath, violations);

                if (def.Properties is { } properties)
                {
                    foreach (var kvp in properties)
                    {
                        var propUri = kvp.Key;
                        var strategies = kvp.Value;

                        // I-A4: property URI keys must be full URIs.
                        if (propUri == null || !propUri.StartsWith(OntologyUriPrefix, StringComparison.Ordinal))
                        {
                            violations.Add(new ValidationViolation(
                                RuleId: "I-A4",
                                Severity: ValidationSeverity.Error,
                                FilePath: filePath,
                                JsonPointer: $"/{instanceIdx}/properties/{propUri}",
                                InstanceId: def.Id,
                                Message: $"Property key '{propUri}' is not a full URI. " +
                                         $"Property keys must start with '{OntologyUriPrefix}' " +
                                         $"(short names are silently dropped at compile)."));
                        }

                        // A key with a null strategy list is skipped without any violation.
                        if (strategies == null) continue;

                        for (var i = 0; i < strategies.Count; i++)
                        {
                            // The pointer includes the raw property key, e.g.
                            // "/0/properties/urn:atlas:ontology:area/1" for the second strategy.
                            ValidateStrategyEntry(
                                strategies[i],
                                basePtr: $"/{instanceIdx}/properties/{propUri}/{i}",
                                filePath: filePath,
                                instanceId: def.Id,
                                violations: violations);
                        }
                    }
                }
            }
        }

        return violations;
    }

    /// <summary>
    /// I-A5 + I-A6 — recursive walk over a single strategy entry
    /// and any composite members.
    /// </summary>
    private static void ValidateStrategyEntry(
        PropertyStrategyEntry entry,
        string basePtr,
        string? filePath,
        string? instanceId,
        List<ValidationViolation> violations)
    {
        // Walks one strategy entry. It checks the type first (I-A5), then the fields that type
        // requires (I-A6), and recurses into composite members with an extended pointer.
        var type = entry.Type;

        // An unknown or null type returns right away, so no I-A6 check runs and any members under
        // it are not walked.
        if (type == null || !AllowedStrategyTypes.Contains(type))
        {
            violations.Add(new ValidationViolation(
                RuleId: "I-A5",
                Severity: ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: basePtr + "/type",
                InstanceId: instanceId,
                Message: $"Strategy type '{type}' is not recognised. " +
                         $"Allowed values: {string.Join(", ", AllowedStrategyTypes)}."));
            return;
        }

        switch (type)
        {
            case "StaticStrategy":
                // Only null counts as missing here; an empty string or zero value passes.
                if (entry.Value == null)
                    violations.Add(MakeIA6(basePtr + "/value", filePath, instanceId, type, "value"));
                break;

            case "BoundStrategy":
                if (string.IsNullOrEmpty(entry.BindingPath))
                    violations.Add(MakeIA6(basePtr + "/bindingPath", filePath, instanceId, type, "bindingPath"));
                break;

            case "CalculatedStrategy":
                if (string.IsNullOrEmpty(entry.FunctionUri))
                    violations.Add(MakeIA6(basePtr + "/functionUri", filePath, instanceId, type, "functionUri"));
                // A null argument list is flagged, but an empty one is accepted.
                if (entry.Arguments == null)
                    violations.Add(MakeIA6(basePtr + "/arguments", filePath, instanceId, type, "arguments"));
                break;

            case "ReferenceStrategy":
                if (string.IsNullOrEmpty(entry.InstanceUri))
                    violations.Add(MakeIA6(basePtr + "/instanceUri", filePath, instanceId, type, "instanceUri"));
                if (string.IsNullOrEmpty(entry.PropertyUri))
                    violations.Add(MakeIA6(basePtr + "/propertyUri", filePath, instanceId, type, "propertyUri"));
                break;

            case "CompositeStrategy":
                // Both an absent and an empty members map count as missing.
                if (entry.Members == null || entry.Members.Count == 0)
                {
                    violations.Add(MakeIA6(basePtr + "/members", filePath, instanceId, type, "members"));
                }
                else
                {
                    foreach (var kvp in entry.Members)
                    {
                        var memberKey = kvp.Key;
                        var memberList = kvp.Value;
                        // A member key whose list is null is skipped without a violation.
                        if (memberList == null) continue;
                        for (var i = 0; i < memberList.Count; i++)
                        {
                            // Nested pointers grow per level, e.g.
                            // "/0/properties/<uri>/2/members/left/0", and recursion goes as deep
                            // as the composites are nested.
                            ValidateStrategyEntry(
                                memberList[i],
                                basePtr: $"{basePtr}/members/{memberKey}/{i}",
                                filePath: filePath,
                                instanceId: instanceId,
                                violations: violations);
                        }
                    }
                }
                break;
            // NullStrategy reaches this branch; it has no required fields.
            default:
                break;
        }
    }

    /// <summary>
    /// Builds the I-A6 violation for a missing required field; the pointer names the field, e.g.
    /// ".../bindingPath".
    /// </summary>
    private static ValidationViolation MakeIA6(string jsonPointer, string? filePath, string? instanceId, string strategyType, string field)
        => new(
            RuleId: "I-A6",
            Severity: ValidationSeverity.Error,
            FilePath: filePath,
            JsonPointer: jsonPointer,
            InstanceId: instanceId,
            Message: $"{strategyType} requires field '{field}'.");

    /// <summary>
    /// I-A7 — each map[] row carries a non-empty name plus a data field that
    /// parses as a valid count-encoded value.
    /// </summary>
    private static void ValidateMapEntry_IA7(
        MapEntry entry,
        int instanceIndex,
        int mapIndex,
        string filePath,
        string? instanceId,
        List<ValidationViolation> violations)
    {
        // Base pointer for the row, e.g. "/3/map/1" for the second row of the fourth definition.
        var ptr = $"/{instanceIndex}/map/{mapIndex}";

        // A missing name is reported but does not stop the data checks.
        if (string.IsNullOrEmpty(entry.Name))
        {
            violations.Add(new ValidationViolation(
                RuleId: "I-A7",
                Severity: ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: ptr + "/name",
                InstanceId: instanceId,
                Message: "Map entry is missing required field 'name'."));
        }

        if (entry.Data == null)
        {
            violations.Add(new ValidationViolation(
                RuleId: "I-A7",
                Severity: ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: ptr + "/data",
                InstanceId: instanceId,
                Message: "Map entry is missing required field 'data'."));
            // Returns so that missing data is not also reported as a format failure.
            return;
        }

        if (!IsValidCountEncodedData(entry.Data))
        {
            violations.Add(new ValidationViolation(
                RuleId: "I-A7",
                Severity: ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: ptr + "/data",
                InstanceId: instanceId,
                Message: $"Map entry 'data' value '{entry.Data}' does not parse as a count-encoded value. " +
                         $"Expected one of: single value, CSV list, range (e.g. '1-10' or '1-10/2'), " +
                         $"or multiplier (e.g. 'A*5, B*3')."));
        }
    }

    /// <summary>
    /// Format-check a count-encoded data string. Permissive — anything that
    /// matches none of the multiplier, range or numeric list forms is accepted
    /// as a literal value as long as it contains no '*' or '/'.
    /// </summary>
    private static bool IsValidCountEncodedData(string? data)
    {
        // Blank or whitespace-only data counts as valid.
        if (string.IsNullOrWhiteSpace(data)) return true;
        var trimmed = data!.Trim();

        // The structured forms are tried first, in this order; a match on any one of them accepts
        // the value.
        if (StringMultiplierRegex_IA7.IsMatch(trimmed)) return true;
        if (NumberMultiplierRegex_IA7.IsMatch(trimmed)) return true;
        if (NumberRangeRegex_IA7.IsMatch(trimmed)) return true;
        if (NumericCsvRegex_IA7.IsMatch(trimmed)) return true;
        // Once every structured form has failed, any '*' or '/' marks a malformed multiplier or
        // step, such as "A*" or "1-10/". Those values are rejected.
        if (trimmed.Contains('*') || trimmed.Contains('/')) return false;
        foreach (var part in trimmed.Split(','))
        {
            var p = part.Trim();
            if (p.Length == 0) continue;
            if (p.Contains('*') || p.Contains('/')) return false;
        }
        // Anything else is taken as literal text, so "Kitchen, Hall" and "1-A" both pass.
        return true;
    }

    /// <summary>
    /// I-A8 — every placeholder inside an instance map's instanceId / label /
    /// source / target strings resolves to a declared map[] row name; every
    /// declared map[] row name has at least one reference (not orphaned).
    /// </summary>
    private static void ValidateTemplateVariables_IA8(
        InstanceMapDefinition def,
        int index,
        string filePath,
        List<ValidationViolation> violations)
    {
        // Placeholder names in instanceId and label, with duplicates removed, so each undeclared
        // name is reported once per field.
        var instanceIdVars = ExtractInstanceIdVariables(def.InstanceId);
        var labelVars = ExtractInstanceIdVariables(def.Label);

        // Rows without a name are left out here. I-A7 reports those, so they are never checked as
        // orphans.
        var declaredRows = new List<(string Name, int Index)>();
        if (def.Map != null)
        {
            for (var i = 0; i < def.Map.Count; i++)
            {
                var name = def.Map[i].Name;
                if (!string.IsNullOrEmpty(name))
                    declaredRows.Add((name!, i));
            }
        }
        // Matching against declared names is ordinal, so "[floor]" does not resolve to a row named
        // "Floor".
        var declaredSet = new HashSet<string>(declaredRows.Select(t => t.Name), StringComparer.Ordinal);

        foreach (var v in instanceIdVars)
            if (!declaredSet.Contains(v))
                violations.Add(new ValidationViolation(
                    RuleId: "I-A8", Severity: ValidationSeverity.Error,
                    FilePath: filePath, JsonPointer: $"/{index}/instanceId",
                    InstanceId: def.Id,
                    Message: $"instanceId template references '[{v}]' but no map[] entry " +
                             $"declares name '{v}'."));

        foreach (var v in labelVars)
            if (!declaredSet.Contains(v))
                violations.Add(new ValidationViolation(
                    RuleId: "I-A8", Severity: ValidationSeverity.Error,
                    FilePath: filePath, JsonPointer: $"/{index}/label",
                    InstanceId: def.Id,
                    Message: $"label template references '[{v}]' but no map[] entry " +
                             $"declares name '{v}'."));

        // Source and target templates get the same undeclared-name check; a null or empty template
        // yields no names.
        foreach (var (strategyStr, ptr) in new[]
        {
            (def.Source, "source"),
            (def.Target, "target")
        })
        {
            foreach (var v in ExtractInstanceIdVariables(strategyStr))
                if (!declaredSet.Contains(v))
                    violations.Add(new ValidationViolation(
                        RuleId: "I-A8", Severity: ValidationSeverity.Error,
                        FilePath: filePath, JsonPointer: $"/{index}/{ptr}",
                        InstanceId: def.Id,
                        Message: $"{ptr} template references '[{v}]' but no " +
                                 $"map[] entry declares name '{v}'."));
        }

        // The referenced set covers instanceId, label, property strategies, source and target.
        // Strategy placeholders can keep a row from being an orphan, but an undeclared name used
        // only inside a strategy is not reported.
        var referencedVars = new HashSet<string>(instanceIdVars, StringComparer.Ordinal);
        referencedVars.UnionWith(labelVars);
        CollectReferencedVars(def, referencedVars);

        // Each declared row that no template references is reported at its own name pointer, e.g.
        // "/0/map/2/name".
        foreach (var (name, rowIndex) in declaredRows)
        {
            if (!referencedVars.Contains(name))
                violations.Add(new ValidationViolation(
                    RuleId: "I-A8", Severity: ValidationSeverity.Error,
                    FilePath: filePath, JsonPointer: $"/{index}/map/{rowIndex}/name",
                    InstanceId: def.Id,
                    Message: $"map[] entry name '{name}' is an orphan — no instanceId, " +
                             $"label, property strategy, or relationship template references it."));
        }
    }

    /// <summary>
    /// Adds to the sink every placeholder name used in property strategies and in source and
    /// target.
    /// </summary>
    private static void CollectReferencedVars(InstanceMapDefinition def, HashSet<string> sink)
    {
        if (def.Properties != null)
        {
            foreach (var kvp in def.Properties)
                AddVarsFromStrategyEntries(kvp.Value, sink);
        }
        AddVarsFrom(def.Source, sink);
        AddVarsFrom(def.Target, sink);
    }

    /// <summary>
    /// Scans the binding path, value, argument values and composite members of each entry. It does
    /// not check the entry type, so entries that I-A5 rejects still contribute references.
    /// </summary>
    private static void AddVarsFromStrategyEntries(List<PropertyStrategyEntry>? entries, HashSet<string> sink)
    {
        if (entries == null) return;
        foreach (var e in entries)
        {
            if (e is null) continue;
            AddVarsFrom(e.BindingPath, sink);
            AddVarsFromValue(e.Value, sink);
            if (e.Arguments != null)
            {
                foreach (var arg in e.Arguments)
                    AddVarsFromValue(arg.Value, sink);
            }
            if (e.Members != null)
            {
                foreach (var kvp in e.Members)
                    AddVarsFromStrategyEntries(kvp.Value, sink);
            }
        }
    }

    /// <summary>
    /// Uses the same placeholder regex as ExtractInstanceIdVariables, so a name counts as
    /// referenced exactly when it would count as used.
    /// </summary>
    private static void AddVarsFrom(string? template, HashSet<string> sink)
    {
        if (string.IsNullOrEmpty(template)) return;
        foreach (Match m in InstanceIdPlaceholderRegex.Matches(template!))
        {
            var name = m.Groups[1].Value;
            if (!string.IsNullOrEmpty(name))
                sink.Add(name);
        }
    }

    private static void AddVarsFromValue(object? value, HashSet<string> sink)
    {
        // The order of cases matters. String comes before IEnumerable, so text is scanned as a
        // template rather than char by char. IDictionary comes before IEnumerable, so only values
        // are scanned, not keys. Numbers, booleans and other types add nothing.
        switch (value)
        {
            case null:
                return;
            case string s:
                AddVarsFrom(s, sink);
                return;
            case JsonElement je:
                AddVarsFromJsonElement(je, sink);
                return;
            case System.Collections.IDictionary dict:
                foreach (var v in dict.Values) AddVarsFromValue(v, sink);
                return;
            case System.Collections.IEnumerable enumerable:
                foreach (var item in enumerable) AddVarsFromValue(item, sink);
                return;
        }
    }

    private static void AddVarsFromJsonElement(JsonElement je, HashSet<string> sink)
    {
        // Only string leaves are scanned. Object property names, numbers, booleans and JSON null
        // add nothing.
        switch (je.ValueKind)
        {
            case JsonValueKind.String:
                AddVarsFrom(je.GetString(), sink);
                break;
            case JsonValueKind.Object:
                foreach (var property in je.EnumerateObject())
                    AddVarsFromJsonElement(property.Value, sink);
                break;
            case JsonValueKind.Array:
                foreach (var item in je.EnumerateArray())
                    AddVarsFromJsonElement(item, sink);
                break;
        }
    }

    /// <summary>
    /// Keeps names in order of first appearance, without duplicates; "[A]-[B]-[A]" gives ["A",
    /// "B"].
    /// </summary>
    private static List<string> ExtractInstanceIdVariables(string? instanceId)
    {
        var vars = new List<string>();
        if (string.IsNullOrEmpty(instanceId)) return vars;
        foreach (Match m in InstanceIdPlaceholderRegex.Matches(instanceId!))
        {
            var name = m.Groups[1].Value;
            if (!string.IsNullOrEmpty(name) && !vars.Contains(name))
                vars.Add(name);
        }
        return vars;
    }

    /// <summary>
    /// I-A1 — every instance map file's raw text must parse as a JSON
    /// array. Reads from the store's content source, or wraps the store's
    /// loaded directory in a <see cref="DiskContentSource"/> when no content
    /// source is available.
    /// </summary>
    private HashSet<string> ValidateRawBytes_IA1(List<ValidationViolation> violations)
    {
        // Case-insensitive so that the per-file loop can match store file ids against these stems
        // whatever their case.
        var failedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var contentSource = _instanceMaps.LoadedFrom;
        var prefix = _instanceMaps.LoadedInstancesPrefix;

        if (contentSource == null)
        {
            // No content source: wrap the loaded directory
            // in a DiskContentSource rooted at its parent.
            var dir = _instanceMaps.LoadedInstancesDirectory;
            // With neither a content source nor an existing directory, I-A1 is skipped and every
            // file goes on to the other rules.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return failedFiles;
            // For a directory "/data/domain/instances/", the trailing separator is trimmed, the
            // root becomes "/data/domain" and the prefix becomes "instances". A directory with no
            // parent is used as its own root.
            var synthesisedRoot = Directory.GetParent(Path.TrimEndingDirectorySeparator(dir))?.FullName ?? dir;
            contentSource = new DiskContentSource(synthesisedRoot);
            prefix = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
        }

        if (string.IsNullOrEmpty(prefix)) return failedFiles;

        // Only files directly under the prefix are listed; subfolders are not searched.
        foreach (var relPath in contentSource.List(prefix!, "*.map.json", recursive: false))
        {
            var fileName = relPath;
            // Assumes '/' separators in listed paths: "instances/rooms.map.json" becomes
            // "rooms.map.json", and then the stem "rooms".
            var lastSeparator = fileName.LastIndexOf('/');
            if (lastSeparator >= 0) fileName = fileName.Substring(lastSeparator + 1);

            var stem = fileName;
            if (stem.EndsWith(".map.json", StringComparison.OrdinalIgnoreCase))
                stem = stem.Substring(0, stem.Length - ".map.json".Length);

            // Always uses "instances/" regardless of the real prefix, so the path matches the
            // FilePath the per-file rules build.
            var displayPath = $"instances/{stem}.map.json";

            string json;
            try
            {
                // A read failure adds no violation and does not mark the file as failed, so its
                // store rows still go through the other rules.
                json = contentSource.ReadText(relPath);
            }
            catch
            {
                // Hole / missing file — I-A1 does not own that posture.
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // Valid JSON with another root, such as an object, is still a failure, and the
                // message names the kind found.
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    failedFiles.Add(stem);
                    violations.Add(new ValidationViolation(
                        RuleId: "I-A1",
                        Severity: ValidationSeverity.Error,
                        FilePath: displayPath,
                        JsonPointer: null,
                        InstanceId: null,
                        Message: $"Instance map file root must be a JSON array; " +
                                 $"got {doc.RootElement.ValueKind}."));
                }
            }
            catch (JsonException ex)
            {
                failedFiles.Add(stem);
                var lineCol = ex.LineNumber.HasValue && ex.BytePositionInLine.HasValue
                    ? $" at line {ex.LineNumber.Value + 1}, column {ex.BytePositionInLine.Value + 1}"
                    : string.Empty;
                violations.Add(new ValidationViolation(
                    RuleId: "I-A1",
                    Severity: ValidationSeverity.Error,
                    FilePath: displayPath,
                    JsonPointer: null,
                    InstanceId: null,
                    Message: $"Instance map file is not parseable JSON{lineCol}: {ex.Message}"));
            }
        }

        return failedFiles;
    }

    /// <summary>
    /// I-A9 — both source and target present OR both absent. Declaring only
    /// one of the two is an error.
    /// </summary>
    private static void ValidateRelationshipEndpoints_IA9(
        InstanceMapDefinition def,
        int instanceIndex,
        string filePath,
        List<ValidationViolation> violations)
    {
        var hasSource = !string.IsNullOrEmpty(def.Source);
        var hasTarget = !string.IsNullOrEmpty(def.Target);
        // Both present or both absent passes. Only source present gives a missing "target" at e.g.
        // "/2/target".
        if (hasSource == hasTarget) return;

        var missing = hasSource ? "target" : "source";
        violations.Add(new ValidationViolation(
            RuleId: "I-A9",
            Severity: ValidationSeverity.Error,
            FilePath: filePath,
            JsonPointer: $"/{instanceIndex}/{missing}",
            InstanceId: def.Id,
            Message: $"A relationship instance map must declare both 'source' and 'target'; " +
                     $"'{missing}' is missing."));
    }

    /// <summary>
    /// I-A3 — instance IDs are globally unique across the domain. Two rows
    /// sharing the same id are an error, attributed to the first file (in
    /// ordinal order) in which the id appears.
    /// </summary>
    private void ValidateIdUniqueness_IA3(List<ValidationViolation> violations)
    {
        // Maps each id to one file path per occurrence, so an id repeated within one file has that
        // path listed twice.
        var occurrences = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        foreach (var fileId in _instanceMaps.GetFiles())
        {
            var filePath = $"instances/{fileId}.map.json";
            foreach (var def in _instanceMaps.GetInstanceMaps(fileId))
            {
                // Entries with an empty id are left to I-A2.
                if (string.IsNullOrEmpty(def.Id)) continue;
                if (!occurrences.TryGetValue(def.Id!, out var list))
                    occurrences[def.Id!] = list = [];
                list.Add(filePath);
            }
        }

        foreach (var kvp in occurrences)
        {
            var id = kvp.Key;
            var files = kvp.Value;

            if (files.Count <= 1) continue;

            // The paths are de-duplicated and sorted ordinally, and the first becomes FilePath.
            // The violation is therefore attributed to the smallest path, not the first one read.
            var distinctFiles = files.Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList();
            string fileList;
            // A duplicate within one file gives "'instances/rooms.map.json' (2 occurrences)".
            // Several files are listed by name only, without counts.
            if (distinctFiles.Count == 1)
            {
                fileList = $"'{distinctFiles[0]}' ({files.Count} occurrences)";
            }
            else
            {
                fileList = string.Join(", ", distinctFiles.Select(p => $"'{p}'"));
            }

            // One violation is raised per duplicated id, however many times the id occurs.
            violations.Add(new ValidationViolation(
                RuleId: "I-A3",
                Severity: ValidationSeverity.Error,
                FilePath: distinctFiles[0],
                JsonPointer: null,
                InstanceId: id,
                Message: $"Instance id '{id}' is not globally unique across the domain; " +
                         $"it appears in {fileList}. Every instance map entry must have a " +
                         $"unique id across all *.map.json files."));
        }
    }

    /// <summary>
    /// I-A2 — every instance map entry must have id, type, and instanceId
    /// populated.
    /// </summary>
    private static void ValidateRequiredEntryFields_IA2(
        InstanceMapDefinition def,
        int index,
        string filePath,
        List<ValidationViolation> violations)
    {
        // The three checks are independent, so one entry can yield up to three I-A2 violations.
        if (string.IsNullOrEmpty(def.Id))
            violations.Add(MakeIA2(index, "id", filePath, def.Id));
        if (string.IsNullOrEmpty(def.Type))
            violations.Add(MakeIA2(index, "type", filePath, def.Id));
        if (string.IsNullOrEmpty(def.InstanceId))
            violations.Add(MakeIA2(index, "instanceId", filePath, def.Id));
    }

    /// <summary>
    /// An empty id is stored as null in InstanceId, so the violation is not tied to a blank id.
    /// </summary>
    private static ValidationViolation MakeIA2(int index, string field, string filePath, string? instanceId)
        => new(
            RuleId: "I-A2",
            Severity: ValidationSeverity.Error,
            FilePath: filePath,
            JsonPointer: $"/{index}/{field}",
            InstanceId: string.IsNullOrEmpty(instanceId) ? null : instanceId,
            Message: $"Instance map entry is missing required field '{field}'.");
}
