/*
 * Guards the source add and update endpoints against a missing or changed plugin type. The filter
 * inspects the bound arguments. An add request with a blank type, or an update whose type differs
 * from the stored record, short-circuits with a 400 whose body carries the message and the "type"
 * field. Anything else runs the handler.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// A source's plugin type is set when it is added and cannot be altered after.
/// Refused here, at the one place a type arrives from a client.
/// </summary>
internal static class SourcePluginTypeRule
{
    internal const  string Field           = "type";
    internal const  string RequiredMessage = "A plugin type is required. It is set when the instance is added and cannot be changed later.";
    internal const  string ChangeMessage   = "The plugin type cannot be changed. Remove the instance and add it again with the plugin you want.";

    /// <summary>
    /// When Refuse returns null there is no objection, so the ?? falls through to the next filter
    /// or the handler.
    /// </summary>
    public static RouteHandlerBuilder RefuseMissingOrChangedType (this RouteHandlerBuilder builder) =>
        builder.AddEndpointFilter (async (context, next) => Refuse (context)
                                                         ?? await next (context).ConfigureAwait (false));

    private static IResult? Refuse (EndpointFilterInvocationContext context)
    {
        if (context.Arguments.OfType<AddSourceRequest> ().FirstOrDefault () is { } create)
        {
            return ForCreate (create.Type) is { } missing ? ToResult (missing) : null;
        }

        // Every condition must hold for a refusal. An update that omits Type, has no string "id"
        // route value or names no stored record passes, and "abc" against "ABC" counts as
        // unchanged.
        if (context.Arguments.OfType<UpdateSourceBody> ().FirstOrDefault () is { Type: not null } update &&
            context.HttpContext.Request.RouteValues["id"] is string id               &&
            context.HttpContext.RequestServices.GetRequiredService<SourceConfigService> ().GetSourceRecord (id) is { } existing &&
            !string.Equals (update.Type, existing.Type, StringComparison.OrdinalIgnoreCase))
        {
            return ToResult (ChangeMessage);
        }

        return null;
    }

    /// <summary>
    /// A blank type is refused.
    /// </summary>
    internal static string? ForCreate (string? type)
    {
        return string.IsNullOrWhiteSpace (type) ? RequiredMessage : null;
    }

    private static IResult ToResult (string message) =>
        TypedResults.BadRequest
        (
            new
            {
                error = message,
                field = Field
            });
}
