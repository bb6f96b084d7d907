using Microsoft.AspNetCore.WebUtilities;

namespace Selravo.Historian.I3X;

/// <summary>
/// Represents a successful response with a result of type <typeparamref name="T"/>.
/// </summary>
public record SuccessResponse<T>(
    bool Success,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    T Result);

/// <summary>
/// Represents a partial success response that includes additional details.
/// </summary>
public record PartialResponse<T> (
    bool Success,
    [property: System.Text.Json.Serialization.JsonIgnore(
    Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    T Result, 
    ResponseDetail ResponseDetail);

/// <summary>
/// Represents a bulk response containing a collection of bulk result items.
/// </summary>
public record BulkResponse<T>(
    bool Success, List<BulkResultItem<T>> Results);

/// <summary>
/// Represents an individual result item within a bulk response.
/// </summary>
public record BulkResultItem<T>
(
    bool Success,
    string? ElementId = null,
    string? SubscriptionId = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
    Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    T Result = default!,
    ResponseDetail? ResponseDetail = null);

/// <summary>
/// Represents an error response without a result.
/// </summary>
public record ErrorResponse(
    bool Success, ResponseDetail ResponseDetail);

/// <summary>
/// Represents the detailed information of an error response.
/// </summary>
public record ResponseDetail(
    string Title,
    int Status,
    string Detail)
{
    /// <summary>
    /// Builds a detail whose Title comes from the status code, e.g. FromStatus(404, "Tag missing")
    /// gives Title "Not Found" and Status 404.
    /// </summary>
    public static ResponseDetail FromStatus(int status, string detail)
    {
        var reason = ReasonPhrases.GetReasonPhrase(status);
        // GetReasonPhrase returns an empty string for codes it has no phrase for, so this fallback
        // keeps Title from ever being empty.
        if (string.IsNullOrEmpty(reason))
            reason = "Error";

        return new(reason!, status, detail);
    } 
}
