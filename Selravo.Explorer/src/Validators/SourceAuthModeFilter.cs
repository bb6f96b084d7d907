using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Selravo.Core.API.HostSettings;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// A source's connection authentication modes (its details' <c>Auth.Mode</c> and the like) must be
/// exactly Off, Host or Custom; anything else is refused, naming the field under <c>details.</c>,
/// before the source is written. The paths come from the details type of the source's plugin.
/// </summary>
internal static class SourceAuthModeFilter
{
    internal const string FieldPrefix = "details.";

    /// <summary>
    /// Runs before the handler and short-circuits with 400 when an add or update body carries a
    /// mode that names none of the modes.
    /// </summary>
    public static RouteHandlerBuilder RefuseUnknownAuthMode (this RouteHandlerBuilder builder) =>
        builder.AddEndpointFilter (async (context, next) => Refuse (context)
                                                         ?? await next (context).ConfigureAwait (false));

    private static IResult? Refuse (EndpointFilterInvocationContext context)
    {
        IServiceProvider services = context.HttpContext.RequestServices;

        if (context.Arguments.OfType<AddSourceRequest> ().FirstOrDefault () is { } create)
        {
            return ForCreate (services, create.Type, create.Details)?.ToResult (FieldPrefix);
        }

        // An update is checked against the stored source's type; an unknown id passes on.
        if (context.Arguments.OfType<UpdateSourceBody> ().FirstOrDefault () is { } update &&
            context.HttpContext.Request.RouteValues["id"] is string id)
        {
            return ForUpdate (services, id, update.Details)?.ToResult (FieldPrefix);
        }

        return null;
    }

    /// <summary>
    /// The refusal for new details of <paramref name="type"/>; an unknown type is left to the type checks.
    /// </summary>
    internal static ConnectionAuthModeRefusal? ForCreate (IServiceProvider services, string? type, JsonElement details) =>
        type is not null
            ? Check (services, type, details)
            : null;

    /// <summary>
    /// The refusal for new details of the stored source <paramref name="id"/>; an unknown id passes.
    /// </summary>
    internal static Task<ConnectionAuthModeRefusal?> ForUpdateAsync (IServiceProvider services, string id, JsonElement details, CancellationToken ct) =>
        Task.FromResult (ForUpdate (services, id, details));

    private static ConnectionAuthModeRefusal? ForUpdate (IServiceProvider services, string id, JsonElement details) =>
        services.GetRequiredService<SourceConfigService> ().GetSourceRecord (id) is { } record
            ? Check (services, record.Type, details)
            : null;

    private static ConnectionAuthModeRefusal? Check (IServiceProvider services, string type, JsonElement details)
    {
        if (details.ValueKind != JsonValueKind.Object ||
            !services.GetRequiredService<SourceModuleRegistry> ().TryGet (type, out var module))
        {
            return null;
        }

        return ConnectionAuthModeFields.RefuseForRequest (
            JsonNode.Parse (details.GetRawText ()) as JsonObject,
            ConnectionAuthModeFields.PathsOf (module.DetailsType));
    }
}
