using System.Collections.Concurrent;
using System.Text.Json;

namespace Selravo.Connect.IETF.Http.Steps;

/// <summary>
/// Holds the output variables of the steps that have already run, so that a later step can reference
/// them as {{stepName.variable}} - for instance a token fetched in step one and used in step two.
/// </summary>
internal sealed class StepContext
{
    /// <summary>
    /// Concurrent because steps may record or read variables from different threads; keys are
    /// compared ordinally and case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, JsonElement>> _values = new();

    /// <summary>Records the output variables of a step that completed.</summary>
    public void Set(string stepName, IReadOnlyDictionary<string, JsonElement> values)
    {
        // Recording a step again replaces its earlier variables as a whole rather than merging
        // them.
        _values[stepName] = values;
    }

    /// <summary>
    /// Clears all recorded step variables.
    /// </summary>
    public void Clear()
    {
        _values.Clear();
    }

    /// <summary>Resolves a {{stepName.variable}} reference - false when the step has no recorded variables or did not output that variable.</summary>
    public bool TryGet(string stepName, string field, out JsonElement value)
    {
        if (_values.TryGetValue(stepName, out var variables) && variables.TryGetValue(field, out value))
        {
            return true;
        }

        // On a miss the out value is the default JsonElement, whose ValueKind is Undefined.
        value = default;
        return false;
    }

    /// <summary>
    /// Copy of every captured step variable, keyed by step name then field.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Snapshot()
    {
        // The copy is taken per step, so the inner variable dictionaries are shared with the
        // context, not duplicated.
        return _values.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
    }
}
