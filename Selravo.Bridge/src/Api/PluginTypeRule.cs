/*
 * Enforces that an instance's plugin type is given at creation and never changed afterwards.
 * Refusals become a 400 response naming the "type" field.
 */
using Microsoft.AspNetCore.Http;

namespace Selravo.Bridge.Api;

internal static class PluginTypeRule
{
    internal const string Field = "type";
    internal const string RequiredMessage = "A plugin type is required. It is set when the instance is added and cannot be changed later.";
    internal const string ChangeMessage = "The plugin type cannot be changed. Remove the instance and add it again with the plugin you want.";

    internal static string? ForCreate(string? type)
        => string.IsNullOrWhiteSpace(type) ? RequiredMessage : null;

    /// <summary>
    /// A null request leaves the type untouched and passes. The comparison ignores case, so "Sql"
    /// over a stored "sql" is accepted, and a missing stored type counts as empty.
    /// </summary>
    internal static string? ForUpdate(string? requested, string? stored)
        => requested is not null && !string.Equals(requested, stored ?? "", StringComparison.OrdinalIgnoreCase)
            ? ChangeMessage
            : null;

    internal static async Task<IResult?> RefuseChangeAsync(
        BridgeConfigWriter writer, string id, string? requested, CancellationToken ct)
    {
        if (requested is null)
            return null;
        // The stored type is read only when a type was sent; an instance that does not exist is
        // not refused here.
        var (exists, stored) = await writer.GetInstanceTypeAsync(id, ct).ConfigureAwait(false);
        string? message = exists ? ForUpdate(requested, stored) : null;
        return message is null ? null : Refusal(message);
    }

    internal static IResult Refusal(string message)
        => Results.BadRequest(new { error = message, field = Field });
}
