namespace Selravo.Core.Agent.Authoring;

/// <summary>
/// The outcome tier of an authoring-operation failure. Each maps to a distinct HTTP status at the
/// controller: <c>400</c>, <c>404</c>, <c>409</c>, <c>403</c>, <c>500</c>. The authoring service raises a
/// typed failure carrying one of these tiers; the controller branches on the tier rather than parsing a
/// message (that would repeat the string-matching-legacy-controller mistake).
/// </summary>
public enum AuthoringFailure
{
    /// <summary>The manifest is invalid — a schema violation or another validation failure. HTTP 400.</summary>
    BadRequest,

    /// <summary>The agent being edited does not exist in the managed store. HTTP 404.</summary>
    NotFound,

    /// <summary>Another user's edit, or a concurrent edit, received a stale ETag precondition. HTTP 409.</summary>
    Conflict,

    /// <summary>The caller is not the resource owner. HTTP 403.</summary>
    Forbidden,

    /// <summary>An unexpected failure within the service. HTTP 500.</summary>
    InternalError,
}
