/*
 * Reads an uploaded archive from the request body into memory under a size cap, and reshapes an
 * import inspection into an anonymous object for the client. ReadArchiveAsync returns a tuple in
 * which exactly one of the bytes and the error result is set.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selravo.Atlas.Application.Import;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Helpers for the domain/library import endpoints: reading the uploaded
/// archive and shaping the inspection result for the client.
/// </summary>
internal static class ModelImportEndpointSupport
{
    /// <summary>
    /// Reads the request body as the uploaded .tmodel archive, enforcing the
    /// canonical 50 MB limit. Returns the bytes or an error result.
    /// </summary>
    public static async Task<(byte[]? Bytes, IResult? Error)> ReadArchiveAsync(
        HttpContext ctx, CancellationToken ct)
    {
        // A declared Content-Length over the limit is rejected before any body is read; a missing
        // header skips this check and relies on the running total below.
        if (ctx.Request.ContentLength is { } length and > ModelImportLimits.MaxArchiveBytes)
            return (null, TooLarge());

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await ctx.Request.Body.ReadAsync(chunk, ct)) > 0)
        {
            // The check runs before the write, so the buffer never grows past the limit, even when
            // an over-limit body has no declared length.
            if (buffer.Length + read > ModelImportLimits.MaxArchiveBytes)
                return (null, TooLarge());
            buffer.Write(chunk, 0, read);
        }

        // An empty body yields 400 rather than an empty byte array.
        return buffer.Length == 0
            ? (null, Results.Problem("The request body is empty.", statusCode: StatusCodes.Status400BadRequest, title: "Invalid Request"))
            : (buffer.ToArray(), null);
    }

    /// <summary>
    /// The MB figure uses integer division, so any remainder below one MB is dropped from the
    /// message.
    /// </summary>
    private static IResult TooLarge() =>
        Results.Problem(
            $"The archive exceeds the {ModelImportLimits.MaxArchiveBytes / 1_048_576L} MB import limit.",
            statusCode: StatusCodes.Status413PayloadTooLarge,
            title: "Payload Too Large");

    /// <summary>
    /// Any scope other than Domain is reported as "library".
    /// </summary>
    public static object ToDto(ModelImportInspection inspection) => new
    {
        scope = inspection.Scope == ImportScope.Domain ? "domain" : "library",
        items = inspection.Items.Select(i => new
        {
            name = i.Name,
            kind = i.Kind,
            title = i.Title,
            description = i.Description,
            requiredLibraries = i.RequiredLibraries,
            status = ToStatusDto(i.Status),
            reason = i.Reason
        }),
        errors = inspection.Errors.Select(e => new { entry = e.Entry, name = e.Name, message = e.Message })
    };

    /// <summary>
    /// A status with no mapping throws instead of sending an unknown string to the client.
    /// </summary>
    private static string ToStatusDto(ModelImportStatus status) => status switch
    {
        ModelImportStatus.New => "new",
        ModelImportStatus.Exists => "exists",
        ModelImportStatus.Identical => "identical",
        ModelImportStatus.Blocked => "blocked",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };
}
