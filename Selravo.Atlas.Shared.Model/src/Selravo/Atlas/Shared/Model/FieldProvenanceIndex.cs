namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Read-only contributor edges for a strategy function's output fields, built once
/// per plugin load by iterating each descriptor's ParameterFieldMappings +
/// PropertyPathBindings. Strategy functions are keyed by Atlas function identity URI
/// (the normalized <c>_atlasFunctionUri</c> label on the (:StrategyAlgorithm) node).
/// </summary>
public sealed class FieldProvenanceIndex
{
    /// <summary>
    /// Keyed by function URI plus output field path, compared with the default tuple equality
    /// (ordinal for strings).
    /// </summary>
    private readonly Dictionary<(string fn, string outPath), IReadOnlyList<FieldProvenanceEdge>> _byOutputField;
    private readonly Dictionary<string, FunctionMode> _modeByFunction;
    private readonly Dictionary<(string fn, string param), ParameterMode> _modeByParameter;
    private readonly Dictionary<string, string> _anchorTypeUriByFunction;
    private readonly HashSet<string> _functionsWithProvenance;

    /// <param name="anchorTypeUriByFunction">
    /// Per-function anchor Type URI (the function's primary input type).
    /// Optional — callers that don't pass it get an empty dictionary; the provenance query degrades to
    /// emitting AnchorKind=Row for SingleRow modes, which is the v1-preserving behavior.
    /// </param>
    public FieldProvenanceIndex(
        Dictionary<(string fn, string outPath), IReadOnlyList<FieldProvenanceEdge>> byOutputField,
        Dictionary<string, FunctionMode> modeByFunction,
        Dictionary<(string fn, string param), ParameterMode> modeByParameter,
        Dictionary<string, string>? anchorTypeUriByFunction = null)
    {
        // The dictionaries are kept by reference, not copied; later changes by the caller show
        // through this index.
        _byOutputField = byOutputField;
        _modeByFunction = modeByFunction;
        _modeByParameter = modeByParameter;
        // A missing anchor map becomes an empty ordinal map, so every anchor lookup returns null.
        _anchorTypeUriByFunction = anchorTypeUriByFunction
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // The set is derived from the output-field keys only, so a function with edges but none
        // keyed, or one known only by mode, reports no provenance.
        _functionsWithProvenance = new HashSet<string>(
            byOutputField.Keys.Select(k => k.fn),
            StringComparer.Ordinal);
    }

    public bool HasAnyProvenance(string functionUri) => _functionsWithProvenance.Contains(functionUri);

    /// <summary>
    /// Unknown function or path yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<FieldProvenanceEdge> GetEdges(string functionUri, string outputFieldPath) =>
        _byOutputField.TryGetValue((functionUri, outputFieldPath), out var edges) ? edges : Array.Empty<FieldProvenanceEdge>();

    /// <summary>
    /// Functions with no recorded mode default to SingleRow.
    /// </summary>
    public FunctionMode GetFunctionMode(string functionUri) =>
        _modeByFunction.TryGetValue(functionUri, out var m) ? m : FunctionMode.SingleRow;

    /// <summary>
    /// Parameters with no recorded mode default to RangeArray, so an unmapped name is treated as a
    /// range.
    /// </summary>
    public ParameterMode ClassifyParameter(string functionUri, string parameterName) =>
        _modeByParameter.TryGetValue((functionUri, parameterName), out var m) ? m : ParameterMode.RangeArray;

    /// <summary>
    /// QA walker enumeration hook — yields every (function URI, output field path, edge) triple
    /// in the index. Consumed by AtlasMetaDataPlugin.StrategyProvenance.QaFieldProvenance to walk
    /// every output field and confirm coverage (spec 01 §3, Q7).
    /// </summary>
    public IEnumerable<(string functionUri, string outputFieldPath, FieldProvenanceEdge edge)> AllEdges()
    {
        // Order follows dictionary enumeration and is not guaranteed stable across builds.
        foreach (var ((fnUri, outPath), edges) in _byOutputField)
            foreach (var edge in edges)
                yield return (fnUri, outPath, edge);
    }

    /// <summary>
    /// Anchor Type URI for <paramref name="functionUri"/>. Null when the function didn't qualify
    /// for a slice-mode classification (query then falls back to AnchorKind=Row).
    /// </summary>
    public string? GetAnchorTypeUri(string functionUri) =>
        _anchorTypeUriByFunction.TryGetValue(functionUri, out var uri) ? uri : null;
}

/// <param name="ContributesToNormalizationAnchor">
/// True when this edge's input field path satisfies the function's GroupBy (strategy OutputProvenance)
/// or NormalizationColumns (calc ProvenanceRules) hint — i.e., this field was used by chokeIndexer's
/// normalize_frame as an anchor key. The "row" attribution of a value itself is independent of this flag
/// (per spec 01 §3 Q5 row ⊥ anchor split).
/// </param>
public sealed record FieldProvenanceEdge(
    string ParameterName,
    string InputFieldPath,
    bool   ContributesToNormalizationAnchor);
