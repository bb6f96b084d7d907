using Selravo.Core.Agent.Authoring;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Builds the app's error responses as RFC 9457 <c>ProblemDetails</c> bodies
/// (<c>Results.Problem</c>) rather than hand-built <c>{ "error": ... }</c> objects. Authoring-mutation results
/// report their business errors as an <c>AuthoringError</c> value, which <see cref="From"/> converts.
/// </summary>
internal static class AgentProblemResults
{
    /// <summary>
    /// Each helper pairs one status code with a fixed title. Only the detail varies, and it reaches
    /// the client unchanged, so the caller decides what text is exposed.
    /// </summary>
    public static IResult NotFound(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status404NotFound, title: "Not Found");

    /// <summary>
    /// From falls back here, or to the field variant, for every AuthoringFailure kind it does not
    /// name. A newly added kind is therefore reported as 400 until it gets its own arm.
    /// </summary>
    public static IResult BadRequest(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status400BadRequest, title: "Invalid Request");

    /// <summary>A request-shape problem tied to one named input field (e.g. `agentId`), surfaced on the
    /// ProblemDetails as a `field` extension member so a client can highlight the offending input without
    /// parsing the detail text.
    /// </summary>
    public static IResult BadRequestForField(string field, string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status400BadRequest, title: "Invalid Request",
            extensions: new Dictionary<string, object?> { ["field"] = field });

    public static IResult Conflict(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status409Conflict, title: "Conflict");

    public static IResult Forbidden(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");

    public static IResult PayloadTooLarge(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status413PayloadTooLarge, title: "Payload Too Large");

    /// <summary>
    /// The detail is sent to the client as written, including messages passed through From for
    /// AuthoringFailure.InternalError.
    /// </summary>
    public static IResult InternalError(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status500InternalServerError, title: "Internal Server Error");

    public static IResult ServiceUnavailable(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Service Unavailable");

    /// <summary>Maps an authoring-mutation error to the matching RFC 9457 response.</summary>
    public static IResult From(AuthoringError error) => error.Kind switch
    {
        AuthoringFailure.NotFound => NotFound(error.Message),
        AuthoringFailure.Conflict => Conflict(error.Message),
        AuthoringFailure.Forbidden => Forbidden(error.Message),
        AuthoringFailure.InternalError => InternalError(error.Message),
        _ => error.Field is null ? BadRequest(error.Message) : BadRequestForField(error.Field, error.Message),
    };
}
