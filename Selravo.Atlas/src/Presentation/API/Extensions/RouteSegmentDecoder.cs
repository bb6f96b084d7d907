namespace Selravo.Atlas.Presentation.API.Extensions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Recovers the true value of a route parameter on the current request from the raw
/// request target, so that an encoded <c>%2F</c> inside a single segment is decoded exactly
/// once and never confused with a path separator.
/// </summary>
/// <remarks>
/// The parameter's segment is located BY NAME in the matched endpoint's route pattern, so
/// the lookup works wherever the parameter sits in the route. When the raw segment cannot be
/// recovered, the bound value is used with its encoded slashes turned into literal ones.
/// </remarks>
public static class RouteSegmentDecoder
{
    /// <summary>
    /// Returns the decoded value of the route parameter bound to
    /// <paramref name="parameterName"/>, derived from the raw request target when available,
    /// or from the bound value otherwise.
    /// </summary>
    /// <param name="context">The current HTTP context.</param>
    /// <param name="parameterName">The route parameter name as declared in the route pattern.</param>
    /// <param name="boundValue">The route value the framework bound.</param>
    public static string DecodeRouteValue(this HttpContext context, string parameterName, string boundValue)
    {
        // The raw segment is preferred because the bound value may already be partly decoded;
        // decoding the raw text once keeps "%252F" as a literal "%2F" rather than a slash.
        var raw = RawSegment(context, parameterName);
        return raw is not null ? Uri.UnescapeDataString(raw) : UndoSkippedSlashEscape(boundValue);
    }

    private static string? RawSegment(HttpContext context, string parameterName)
    {
        // RawTarget is the request target exactly as received, before any path decoding, so
        // encoded slashes are still distinguishable from separators there.
        string? target = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
        if (string.IsNullOrEmpty(target))
            return null;

        // Without a matched route endpoint there is no pattern to locate the parameter in, so the
        // bound value is used instead.
        if (context.GetEndpoint() is not RouteEndpoint routeEndpoint)
            return null;

        int segmentIndex = IndexOfParameter(routeEndpoint.RoutePattern, parameterName);
        if (segmentIndex < 0)
            return null;

        int query = target.IndexOf('?', StringComparison.Ordinal);
        string path = query >= 0 ? target[..query] : target;
        // Leading slashes are trimmed so index 0 is the first real segment; splitting on '/'
        // leaves "%2F" inside its segment.
        var segments = path.TrimStart('/').Split('/');

        var pathBase = context.Request.PathBase.Value;
        // The path base is counted in segments and skipped, because the route pattern indexes
        // segments relative to it; "/atlas" with pattern segment 3 gives raw index 4.
        int basePrefix = string.IsNullOrEmpty(pathBase)
            ? 0
            : pathBase.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Length;

        int index = basePrefix + segmentIndex;

        // A target shorter than the pattern yields null rather than an out-of-range read.
        return index >= segments.Length ? null : segments[index];
    }

    /// <summary>
    /// Returns the index of the pattern segment whose only part is a
    /// <see cref="RoutePatternParameterPart"/> named <paramref name="parameterName"/>, or
    /// -1 when no such segment exists.
    /// </summary>
    private static int IndexOfParameter(RoutePattern pattern, string parameterName)
    {
        for (int i = 0; i < pattern.PathSegments.Count; i++)
        {
            var parts = pattern.PathSegments[i].Parts;
            // Only segments made of a single parameter part map one raw segment to one value;
            // mixed segments such as "v{id}" are skipped.
            if (parts.Count != 1)
                continue;

            if (parts[0] is RoutePatternParameterPart parameterPart &&
                string.Equals(parameterPart.Name, parameterName, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private static string UndoSkippedSlashEscape(string value)
    {
        // Fallback when the raw segment is unavailable: any encoded slash left in the
        // bound value becomes a literal "/".
        return value.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
    }
}
