/*
 * Turns an exception from a chat turn into one JSON error frame. Serialize calls Map. Map asks
 * ResolveTransportFailure for an HTTP status and retry hint, which it finds by walking the
 * exception chain through Unwrap. A 403 becomes model_not_allowed, a 429 becomes rate_limited, and
 * anything else, including a failure during the lookup, becomes upstream_error. Every message is a
 * fixed string, so the exception's own text never reaches the frame.
 */
using System.Net;
using System.Text.Json;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Serializes a chat-turn exception as a vendor-opaque <c>data: {...}</c>
/// wire frame. Mapping is by exception class, never by message-substring
/// sniffing. Unmapped exceptions collapse to the generic
/// <c>upstream_error</c> frame, never the raw exception text.
/// </summary>
internal static class ChatStreamError
{
    internal const string EventType = "error";
    internal const string RateLimitedCode = "rate_limited";
    internal const string ModelNotAllowedCode = "model_not_allowed";
    internal const string UpstreamErrorCode = "upstream_error";

    internal static string Serialize(Exception exception)
    {
        var (code, message, retryAfter) = Map(exception);
        // The anonymous type's property names become the JSON keys, and retryAfter is written as
        // null unless a 429 carried a hint.
        var frame = new { type = EventType, code, message, retryAfter };
        return JsonSerializer.Serialize(frame);
    }

    internal static (string Code, string Message, int? RetryAfter) Map(Exception exception)
    {
        int? status, retryAfter;
        // The lookup invokes property getters by reflection, which can throw; falling back to no
        // status keeps error serialization itself from failing.
        try
        {
            (status, retryAfter) = ResolveTransportFailure(exception);
        }
        catch
        {
            (status, retryAfter) = (null, null);
        }

        if (status is not null)
        {
            switch (status.Value)
            {
                case (int)HttpStatusCode.Forbidden:
                    return (ModelNotAllowedCode, "That model is not in your allow-list.", null);
                case (int)HttpStatusCode.TooManyRequests:
                    // For example, retryAfter 30 produces "...Please try again in 30 seconds."
                    var message = retryAfter is { } seconds
                        ? $"Gage budget or rate limit reached. Please try again in {seconds} seconds."
                        : "Gage budget or rate limit reached. Please try again later.";
                    return (RateLimitedCode, message, retryAfter);
            }
        }

        return (UpstreamErrorCode, "The assistant is unavailable due to an upstream error.", null);
    }

    private static (int? Status, int? RetryAfter) ResolveTransportFailure(Exception exception)
    {
        // The first candidate that yields a status wins, so an outer exception takes precedence
        // over its inner ones.
        foreach (var candidate in Unwrap(exception))
        {
            // An AgentTransportException with a null StatusCode falls through to the checks below
            // rather than ending the search.
            if (candidate is AgentTransportException transport && transport.StatusCode is not null)
            {
                return (transport.StatusCode, transport.RetryAfterSeconds);
            }

            if (candidate is HttpRequestException http && http.StatusCode is { } httpStatus)
            {
                return ((int?)httpStatus, null);
            }

            if (TryReadStatusCode(candidate, out var status))
            {
                return (status, null);
            }
        }

        return (null, null);
    }

    private static IEnumerable<Exception> Unwrap(Exception exception)
    {
        var current = exception;
        while (current is not null)
        {
            // The aggregate itself is not yielded, only its flattened inner exceptions; the walk
            // then continues through its InnerException.
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    yield return inner;
                }
            }
            else
            {
                yield return current;
            }

            current = current.InnerException;
        }
    }

    private static bool TryReadStatusCode(Exception exception, out int status)
    {
        // Duck-typed probe for exception types from other libraries that expose a StatusCode or
        // Status property.
        if (TryReadStatusMember(ReadMember(exception, nameof(HttpRequestException.StatusCode)), out status))
        {
            return true;
        }

        if (TryReadStatusMember(ReadMember(exception, "Status"), out status))
        {
            return true;
        }

        status = 0;
        return false;
    }

    private static object? ReadMember(Exception exception, string name)
    {
        for (var type = exception.GetType(); type is not null; type = type.BaseType)
        {
            // DeclaredOnly, applied one level at a time up the hierarchy, makes the most-derived
            // declaration win and skips indexers of the same name.
            var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            if (property is not null && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(exception);
            }
        }

        return null;
    }

    private static bool TryReadStatusMember(object? value, out int status)
    {
        status = value switch
        {
            HttpStatusCode code => (int)code,
            int number => number,
            _ => 0
        };

        // Only the 100–599 range counts as a status, so a missing member (0) or an unrelated
        // integer such as 42 is rejected.
        return status >= 100 && status <= 599;
    }
}
