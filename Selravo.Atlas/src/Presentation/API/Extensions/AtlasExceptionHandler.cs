/*
 * Turns the persistence ValidationException into a 422 problem+json response that lists every
 * violation, and lets all other exceptions fall through by returning false. TryHandleAsync logs
 * the total occurrence count, then delegates to the static WriteValidationProblemAsync, which
 * other callers can also use with their own serializer options. The detail text names the route's
 * "domain" value when the request has one. The serializer options come from the host's
 * JsonOptions, so the body follows the same naming and null rules as the rest of the API.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Presentation.API.Extensions;

/// <summary>
/// Maps the persistence ValidationException to a 422 Problem Details document carrying the
/// structured validation verdict, instead of the 500 an unhandled exception would produce.
/// Returns false for every other exception so host problem/default handling still applies.
/// </summary>
public sealed class AtlasExceptionHandler : IExceptionHandler
{
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<AtlasExceptionHandler> _logger;

    public AtlasExceptionHandler(
        IOptions<JsonOptions> jsonOptions,
        ILogger<AtlasExceptionHandler> logger)
    {
        // Reads the host serializer settings once and reuses them for every handled exception.
        _jsonOptions = jsonOptions.Value.SerializerOptions;
        _logger = logger;
    }

    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // Returning false lets the next registered exception handler, or the default handling,
        // deal with the exception.
        if (exception is not ValidationException validation)
        {
            return false;
        }

        // Logs the sum of Occurrences, not the number of violation entries. For example, entries
        // with 3 and 1 occurrences log 4.
        _logger.LogInformation(
            "Persistence validation failed: {ViolationCount} violation(s) on {Method} {Path}",
            validation.Result.Violations.Sum(v => v.Occurrences),
            httpContext.Request.Method,
            httpContext.Request.Path);

        await WriteValidationProblemAsync(httpContext, validation, _jsonOptions, cancellationToken);
        // True tells the exception-handling middleware that the response has already been written.
        return true;
    }

    /// <summary>
    /// The 422 renderer: the validation-failed Problem Details document carrying the structured
    /// validation verdict. Shared by TryHandleAsync and callers that render validation failures
    /// themselves.
    /// </summary>
    public static async Task WriteValidationProblemAsync(
        HttpContext context, ValidationException exception, JsonSerializerOptions jsonOptions, CancellationToken cancellationToken = default)
    {
        var domain = ResolveDomainFromRoute(context);
        // For example, 4 total occurrences with domain "orders" give "4 violation(s) found in
        // orders.". With no domain the text is "4 violation(s) found.".
        var totalViolations = exception.Result.Violations.Sum(v => v.Occurrences);
        // Severity is converted to a string here, so the output does not depend on which enum
        // converter the options carry. If the options ignore nulls, null fields such as a missing
        // suggestion are left out.
        var problem = new
        {
            type = "https://docs.example/errors/validation-failed",
            title = "Validation failed",
            status = 422,
            detail = domain is null ? $"{totalViolations} violation(s) found." : $"{totalViolations} violation(s) found in {domain}.",
            violations = exception.Result.Violations.Select(v => new
            {
                ruleId = v.RuleId,
                severity = v.Severity.ToString(),
                filePath = v.FilePath,
                jsonPointer = v.JsonPointer,
                instanceId = v.InstanceId,
                message = v.Message,
                suggestion = v.Suggestion,
                occurrences = v.Occurrences
            })
        };

        // Status and content type must be set before the body is written, because the headers are
        // sent once writing starts.
        context.Response.StatusCode = 422;
        context.Response.ContentType = "application/problem+json";
        await JsonSerializer.SerializeAsync(context.Response.Body, problem, jsonOptions, cancellationToken);
    }

    private static string? ResolveDomainFromRoute(HttpContext context)
    {
        // Only a string route value counts. A missing value or one of another type yields null,
        // which drops the domain from the detail text.
        if (context.Request.RouteValues.TryGetValue("domain", out var value) && value is string domain)
        {
            return domain;
        }

        return null;
    }
}
