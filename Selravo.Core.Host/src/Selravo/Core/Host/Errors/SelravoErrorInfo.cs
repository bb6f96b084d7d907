using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Http;

namespace Selravo.Core.Host.Errors;

/// <summary>
/// What the error page reports about one failed request.
/// </summary>
public sealed record SelravoErrorInfo(
    int Status,
    string Detail,
    string Method,
    string Path,
    string TraceId,
    DateTimeOffset TimestampUtc,
    string Release,
    string Build,
    string ProblemType,
    string? ResponseBody,
    Exception? Exception)
{
    /// <summary>
    /// Reads the request and the status the response carries now; release and build come from the
    /// host's entry assembly.
    /// </summary>
    public static SelravoErrorInfo FromRequest(
        HttpContext context, Exception? exception, string? detail, string? responseBody = null)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembly = Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = informational.IndexOf('+');

        return new SelravoErrorInfo(
            context.Response.StatusCode,
            detail ?? "",
            context.Request.Method,
            context.Request.PathBase.Add(context.Request.Path).Value ?? "/",
            Activity.Current?.TraceId.ToString() ?? context.TraceIdentifier,
            DateTimeOffset.UtcNow,
            plus < 0 ? informational : informational[..plus],
            plus < 0 ? assembly?.GetName().Version?.ToString() ?? "" : informational[(plus + 1)..],
            exception?.GetType().FullName ?? "",
            responseBody,
            exception);
    }
}
