namespace Selravo.Atlas.Presentation.API.Extensions;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.ObjectPool;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Surfaces non-blocking write-path validation advisories on responses via the
/// <c>Atlas-Validation-Violations</c> response header.
/// </summary>
/// <remarks>
/// Violations recorded during the request do not fail the operation. The header value is the
/// sum of <see cref="ValidationViolation.Occurrences"/> over the outstanding violations, and the
/// header is set only when there is at least one outstanding violation, so a clean save carries
/// no extra header. The violations are collected by an
/// <see cref="AmbientSaveValidationReporter"/> capture scope opened for the request.
/// </remarks>
public static class SaveValidationHeaderMiddleware
{
    /// <summary>
    /// The response header carrying the count of outstanding validation violations for the request.
    /// </summary>
    public const string HeaderName = "Atlas-Validation-Violations";

    /// <summary>
    /// Registers the write-path validation-header middleware.
    /// </summary>
    /// <remarks>
    /// Opens a capture scope for the request and registers an
    /// <see cref="HttpResponse.OnStarting(Func{Task})"/> callback that stamps the
    /// <see cref="HeaderName"/> count just before the response headers are sent, if any
    /// violations were recorded.
    /// </remarks>
    /// <param name="app">The application builder.</param>
    public static IApplicationBuilder UseSaveValidationHeader(this IApplicationBuilder app)
    {
        // Inline middleware wraps the rest of the pipeline, so only violations recorded inside
        // next() are captured.
        return app.Use(async (context, next) =>
        {
            // The capture scope is disposed only after next() completes, so it is still alive when
            // OnStarting fires during the response.
            using var capture = AmbientSaveValidationReporter.Capture();

            // OnStarting runs right before the headers are written — the
            // last point at which a response header is still mutable.
            context.Response.OnStarting(() =>
            {
                // A header already set downstream is left untouched, so the count is never written
                // twice or overwritten.
                if (capture.HasOutstanding && !context.Response.Headers.ContainsKey(HeaderName))
                {
                    // The value is the total of occurrences, not the number of distinct
                    // violations: two violations with 3 and 2 occurrences give "5".
                    context.Response.Headers[HeaderName] = capture.Outstanding.Sum(v => v.Occurrences).ToString();
                }

                // The callback does no asynchronous work, so it returns a completed task.
                return Task.CompletedTask;
            });

            await next();
        });
    }
}
