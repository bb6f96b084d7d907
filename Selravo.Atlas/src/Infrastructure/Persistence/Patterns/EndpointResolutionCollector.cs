namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// An endpoint reference that did not resolve to a known instance URN, or resolved ambiguously
/// (multiple instances match a partial endpoint). Carried by
/// <see cref="ConflictResolutionException"/> when one or more pattern edges fail to materialise
/// assertions; surfaced via the `EndpointResolutionStrict` setting to decide whether the engine
/// should fail the whole mapping pass or drop the affected edge silently.
/// </summary>
/// <remarks>
/// <para>
/// Per the working states in ADR-044, surfaced errors map to one of:
/// </para>
/// <list type="bullet">
///   <item><description>
///     <see cref="EndpointResolutionErrorKind.NoMatch"/> — the edge had an endpoint reference
///     (say <c>Person/Sample</c>) but no declared instance under <c>Person.S</c> starts with
///     <c>Sample</c>. Most often a configuration typo or a URN-vs-predicate-key field swap.
///   </description></item>
///   <item><description>
///     <see cref="EndpointResolutionErrorKind.Ambiguous"/> — more than one declared instance
///     matches the partial endpoint. The verb / scope / sort / first transform should have
///     narrowed the candidate set; the pattern is probably underspecified.
///   </description></item>
/// </list>
/// </remarks>
public sealed record EndpointResolutionError(
    EndpointResolutionErrorKind Kind,
    string EdgeUrn,
    string Endpoint,
    string ReferencedUrn,
    string Message);

/// <summary>Diagnostic produced when an edge's filter phase yields zero candidate instances
/// for a non-empty endpoint. This is NOT promoted to ConflictResolutionException (the pattern
/// is still valid, just empty over this dataset), but the engine logs it for visibility.</summary>
public sealed record EmptyEndpointCandidateSet(
    string TypeUri,
    string Endpoint,
    string ConstraintDescription,
    int InstanceCount);

/// <summary>Per-(FilePath, DefIndex, TypeUri, Endpoint, Kind) suppression counter.
/// An endpoint typically matches many rows; rolling the failures up lets the operator see
/// "endpoint X failed for Y rows", not "X failed for row 12345".</summary>
public sealed record SuppressedEndpointFailures(
    string FilePath,
    int? DefIndex,
    string TypeUri,
    string Endpoint,
    EndpointResolutionErrorKind Kind,
    int SuppressedCount);
