using Microsoft.AspNetCore.Http;
using Selravo.Historian.I3X.DTOs;

namespace Selravo.Historian.I3X;

/// <summary>
/// Helpers for constructing I3X response envelopes with appropriate HTTP status codes.
/// </summary>
public static class I3xResponse
{
    /// <summary>
    /// Creates a success response (200 OK) with the given result.
    /// </summary>
    public static IResult Success<T>(T result)
    {
        // The success flag is always true and the status is always 200.
        var response = new SuccessResponse<T>(true, result);
        return Results.Ok(response);
    }

    /// <summary>
    /// Creates a success response (200 OK) with null result.
    /// </summary>
    public static IResult SuccessNull()
    {
        // Typed as object so the envelope can carry a null result.
        var response = new SuccessResponse<object>(true, null);
        return Results.Ok(response);
    }

    /// <summary>
    /// Creates an error response with the specified HTTP status code.
    /// </summary>
    public static IResult Error(int status, string detail)
    {
        // The same status goes to both the HTTP response and the envelope detail, so the two
        // always agree.
        var response = new ErrorResponse(false, ResponseDetail.FromStatus(status, detail));
        return Results.Json(response, statusCode: status);
    }

    /// <summary>
    /// 206 Partial Content for a value fault: the result is real, but it is known to be
    /// incomplete (updates were dropped from a queue and the view has a gap).
    /// </summary>
    public static IResult Partial<T>(T result)
    {
        // Success stays true with 206: the data is valid but has a gap.
        var response = new PartialResponse<T>(true, result, ResponseDetail.FromStatus(
            206, "Updates were dropped from the subscription queue due to overflow; the view has a gap."));
        return Results.Json(response, statusCode: 206);
    }

    /// <summary>
    /// Creates a bulk response, using HTTP 206 Partial Content when partial is set.
    /// </summary>
    public static IResult Bulk<T>(IEnumerable<BulkResultItem<T>> items, bool partial = false)
    {
        var itemsList = items.ToList();
        // All() is true for an empty list, so an empty bulk response reports success.
        var allSuccess = itemsList.All(i => i.Success);

        var response = new BulkResponse<T>(allSuccess, itemsList);

        // partial changes only the HTTP status. The envelope's success flag still reflects the
        // items.
        if (partial)
        {
            return Results.Json(response, statusCode: 206); // 206 Partial Content
        }

        return Results.Ok(response);
    }

    /// <summary>
    /// Creates a successful bulk result item.
    /// </summary>
    public static BulkResultItem<T> Ok<T>(string elementId, T result)
    {
        // Element-keyed items leave the subscription ID null; the *BySub variants do the reverse.
        return new BulkResultItem<T>(true, elementId, null, result, null);
    }

    /// <summary>
    /// Creates a failed bulk result item.
    /// </summary>
    public static BulkResultItem<T> Fail<T>(string elementId, int status, string detail)
    {
        // A failed item carries default(T) as its result alongside the error detail.
        return new BulkResultItem<T>(false, elementId, null, default, ResponseDetail.FromStatus(status, detail));
    }

    /// <summary>
    /// Creates a successful bulk result item for subscription operations.
    /// </summary>
    public static BulkResultItem<T> OkBySub<T>(string subscriptionId, T result)
    {
        return new BulkResultItem<T>(true, null, subscriptionId, result, null);
    }

    /// <summary>
    /// Creates a failed bulk result item for subscription operations.
    /// </summary>
    public static BulkResultItem<T> FailBySub<T>(string subscriptionId, int status, string detail)
    {
        return new BulkResultItem<T>(false, null, subscriptionId, default, ResponseDetail.FromStatus(status, detail));
    }
}
