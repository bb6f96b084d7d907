/*
 * Registers read-only Atlas lookup routes on a group the caller supplies. Each handler checks its
 * query values with RequireQuery, and the types route also parses kinds, before running the lookup
 * client call inside Guarded. Guarded turns exceptions into text responses, and reads the
 * request's AtlasClientFactory token state only on an upstream failure, to classify the reason.
 * Gate then adds the UiAccess policy to each route when auth is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Bridge.Api;

namespace Selravo.Bridge.App;

/// <summary>
/// Atlas node lookup endpoints (GET /api/atlas/lookup/*): enumerate worlds, types,
/// instances, and properties on the Atlas node. Read-only and on-demand: each
/// request makes one lookup client call; nothing is cached.
///
/// Each route is registered on its own, in this order: worlds, types, instances,
/// instance, properties. Missing query values are rejected with 400; Guarded maps
/// AtlasHostNotSetException to 409 and upstream failures to 502. The instance
/// lookup returns 404 when the instance is not found.
/// </summary>
public static class AtlasLookupAppEndpoints
{
    /// <summary>
    /// The same group is mutated and returned, so routes get whatever prefix and conventions the
    /// caller put on it. When authEnabled is false, no authorization policy is attached to any of
    /// the five routes.
    /// </summary>
    public static RouteGroupBuilder MapAtlasLookupEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        Gate(
            group.MapGet("/atlas/lookup/worlds", async (
                    IAtlasLookupClient client,
                    HttpContext http,
                    CancellationToken ct) =>
                await Guarded(http, ct, async () =>
                {
                    // The list is wrapped in an anonymous object, so the JSON body is an object
                    // with a worlds array rather than a bare array.
                    IReadOnlyList<AtlasLookupWorld> worlds =
                        await client.ListWorldsAsync(ct).ConfigureAwait(false);
                    return Results.Ok(new { worlds });
                }).ConfigureAwait(false))
                .ExcludeFromDescription(), authEnabled);

        Gate(
            group.MapGet("/atlas/lookup/types", async (
                    string branch,
                    string domain,
                    string kinds,
                    IAtlasLookupClient client,
                    HttpContext http,
                    CancellationToken ct) =>
            {
                // Only branch and domain go through RequireQuery; kinds is checked afterward by
                // its own parser. With branch blank and kinds invalid, the caller sees only the
                // missing-parameter message.
                var required = RequireQuery((branch, nameof(branch)), (domain, nameof(domain)));
                if (required is not null)
                {
                    return required;
                }
                if (!AtlasLookupTypeKindsParser.TryParse(
                        kinds,
                        out AtlasLookupTypeKinds parsedKinds,
                        out string kindsError))
                {
                    // The parser's own error text becomes the 400 body, so its wording reaches the
                    // browser unchanged.
                    return Results.BadRequest(kindsError);
                }
                return await Guarded(http, ct, async () =>
                {
                    IReadOnlyList<AtlasLookupType> types =
                        await client.ListTypesAsync(branch, domain, parsedKinds, ct)
                            .ConfigureAwait(false);
                    return Results.Ok(new { types });
                }).ConfigureAwait(false);
            })
                .ExcludeFromDescription(), authEnabled);

        Gate(
            group.MapGet("/atlas/lookup/instances", async (
                    string branch,
                    string domain,
                    string type,
                    IAtlasLookupClient client,
                    HttpContext http,
                    CancellationToken ct) =>
            {
                var required = RequireQuery(
                    (branch, nameof(branch)),
                    (domain, nameof(domain)),
                    (type, nameof(type)));
                if (required is not null)
                {
                    return required;
                }
                return await Guarded(http, ct, async () =>
                {
                    AtlasLookupInstancesResult result =
                        await client.ListInstancesAsync(branch, domain, type, ct)
                            .ConfigureAwait(false);
                    // Unlike the list routes, the result is serialized as returned, with no
                    // wrapping property.
                    return Results.Ok(result);
                }).ConfigureAwait(false);
            })
                .ExcludeFromDescription(), authEnabled);

        Gate(
            group.MapGet("/atlas/lookup/instance", async (
                    string branch,
                    string domain,
                    string id,
                    IAtlasLookupClient client,
                    HttpContext http,
                    CancellationToken ct) =>
            {
                var required = RequireQuery(
                    (branch, nameof(branch)),
                    (domain, nameof(domain)),
                    (id, nameof(id)));
                if (required is not null)
                {
                    return required;
                }
                return await Guarded(http, ct, async () =>
                {
                    AtlasLookupInstance? instance =
                        await client.GetInstanceAsync(branch, domain, id, ct)
                            .ConfigureAwait(false);
                    // A null from the client means not found and gives a bodyless 404. Exceptions
                    // still go through Guarded's 409/502 mapping.
                    return instance is null
                        ? Results.NotFound()
                        : Results.Ok(instance);
                }).ConfigureAwait(false);
            })
                .ExcludeFromDescription(), authEnabled);

        Gate(
            group.MapGet("/atlas/lookup/properties", async (
                    string branch,
                    string domain,
                    string type,
                    IAtlasLookupClient client,
                    HttpContext http,
                    CancellationToken ct) =>
            {
                var required = RequireQuery(
                    (branch, nameof(branch)),
                    (domain, nameof(domain)),
                    (type, nameof(type)));
                if (required is not null)
                {
                    return required;
                }
                return await Guarded(http, ct, async () =>
                {
                    IReadOnlyList<AtlasLookupProperty> properties =
                        await client.ListPropertiesAsync(branch, domain, type, ct)
                            .ConfigureAwait(false);
                    return Results.Ok(new { properties });
                }).ConfigureAwait(false);
            })
                .ExcludeFromDescription(), authEnabled);

        return group;
    }

    /// <summary>
    /// This is applied per route rather than to the group, so routes added to the group elsewhere
    /// are not affected by this flag.
    /// </summary>
    private static void Gate(RouteHandlerBuilder route, bool authEnabled)
    {
        if (authEnabled)
        {
            route.RequireAuthorization("UiAccess");
        }
    }

    /// <summary>
    /// Rejects a route request whose named query values are absent (null, empty, or
    /// whitespace), naming the missing parameters.
    /// </summary>
    private static IResult? RequireQuery(params (string Value, string Name)[] parameters)
    {
        // Parameters are checked in the order passed, and the message lists them in that order.
        // For example, branch "" and domain null with type "x" yields "branch, domain are
        // required.", while type "  " alone yields "type is required.".
        var missing = parameters
            .Where((p) => string.IsNullOrWhiteSpace(p.Value))
            .Select((p) => p.Name)
            .ToList();
        // A null result tells the caller to go on; any non-null value is a ready 400 to return as
        // is.
        if (missing.Count == 0)
        {
            return null;
        }
        var noun = missing.Count == 1 ? "is" : "are";
        return Results.BadRequest($"{string.Join(", ", missing)} {noun} required.");
    }

    /// <summary>
    /// Runs a lookup read, mapping Atlas-link failures to typed HTTP responses:
    /// AtlasHostNotSetException to 409; transport, payload and connection-auth
    /// failures (including an upstream timeout) to 502 with a classified reason.
    /// </summary>
    private static async Task<IResult> Guarded(
        HttpContext http,
        CancellationToken ct,
        Func<Task<IResult>> read)
    {
        try
        {
            // The read is awaited inside the try so that failures from the asynchronous call are
            // caught here. Returning the task without awaiting would let them escape the handlers
            // below.
            return await read().ConfigureAwait(false);
        }
        catch (AtlasHostNotSetException ex)
        {
            // The exception message is sent as the 409 body, so the browser shows the reason the
            // host is not set.
            return Results.Text(ex.Message, "text/plain", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex) when (IsUpstreamFailure(ex, ct))
        {
            // GetService gives null when no AtlasClientFactory is registered; the null-conditional
            // then passes a null auth result to Classify rather than throwing.
            var currentAuth = http.RequestServices
                .GetService<AtlasClientFactory>()?.TokenHandler.CurrentResult();
            // Only the classified reason string is returned in the 502 body; the exception itself
            // is not rethrown. Exceptions that fail IsUpstreamFailure are not caught and go on to
            // the hosting pipeline.
            return Results.Text(
                BridgeAtlasLink.Classify(ex, currentAuth).Reason,
                "text/plain",
                statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// A cancellation while the request token is still live, such as an HTTP client timeout, counts
    /// as an upstream failure and becomes a 502. When the request itself was cancelled, the
    /// exception is left to propagate.
    /// </summary>
    private static bool IsUpstreamFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or JsonException or Selravo.Core.Auth.ConnectionAuthException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);
}
