namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// A single property value on a runtime instance, including OPC UA quality flags.
/// </summary>
/// <param name="PropertyUri">Full URI of the property definition.</param>
/// <param name="Value">The property value (string, number, boolean, or null).</param>
/// <param name="Quality">Human-readable quality label.</param>
/// <param name="Timestamp">UTC timestamp of the value, or null if unset.</param>
/// <param name="QualityOpc">Full OPC UA quality status code, or null if unavailable.</param>
public sealed record PropertyValueRecord(
    string PropertyUri,
    object? Value,
    string Quality,
    DateTimeOffset? Timestamp,
    int? QualityOpc = null);

/// <summary>
/// The complete set of property values for a runtime instance.
/// </summary>
public sealed record InstanceValuesResponse(
    IReadOnlyList<PropertyValueRecord> Items);
