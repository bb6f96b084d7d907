namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Lightweight row in a DomainInstances response — enough to populate a picker without
/// fetching full property detail. <see cref="ElementId"/> is the instance URI.
/// <see cref="TypeUri"/> is always the LEAF type (not the supertype that matched the filter),
/// so the UI can show that specific kind. <see cref="Label"/> is a display label derived
/// from the URI.
/// </summary>
public sealed record InstanceRecord(
    string ElementId,
    string TypeUri,
    string? Label);
