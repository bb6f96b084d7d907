using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// Refuses a typed request body whose connection auth-mode fields name none of the modes, with the
/// <see cref="ConnectionAuthModeRefusal"/> <c>400</c>. The check reads the raw body before it is bound, so an
/// unknown mode is reported by its field rather than as a body that failed to bind.
/// </summary>
public static class ConnectionAuthModeRequestBody
{
    /// <summary>
    /// Checks the JSON body of the endpoint against the auth-mode paths of <typeparamref name="TBody"/> before
    /// the handler and its binding run; a body that is not JSON is left to the binding.
    /// </summary>
    public static RouteHandlerBuilder RefuseUnknownAuthModeIn<TBody>(this RouteHandlerBuilder builder)
    {
        var paths = ConnectionAuthModeFields.PathsOf(typeof(TBody));
        builder.Add(endpoint =>
        {
            var next = endpoint.RequestDelegate;
            if (next is null || paths.Count == 0)
                return;

            endpoint.RequestDelegate = async context =>
            {
                if (await RefusalAsync(context.Request, paths).ConfigureAwait(false) is { } refusal)
                {
                    await refusal.ToResult("").ExecuteAsync(context).ConfigureAwait(false);
                    return;
                }

                await next(context).ConfigureAwait(false);
            };
        });
        return builder;
    }

    private static async Task<ConnectionAuthModeRefusal?> RefusalAsync(HttpRequest request, IReadOnlyList<string[]> paths)
    {
        if (!request.HasJsonContentType())
            return null;

        // Buffered so that the binding reads the same body again from its start.
        request.EnableBuffering();
        JsonNode? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            body = null;
        }
        finally
        {
            request.Body.Position = 0;
        }

        return ConnectionAuthModeFields.RefuseForRequest(body as JsonObject, paths);
    }
}
