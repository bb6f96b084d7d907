namespace Selravo.Connect.App;

/// <summary>
/// A connector's plugin type is set when it is added and cannot be altered after.
/// Refused here, at the places a type arrives from a client.
/// </summary>
internal static class PluginTypeRule
{
    internal const string Field = "type";
    internal const string RequiredMessage = "A plugin type is required. It is set when the instance is added and cannot be changed later.";
    internal const string ChangeMessage = "The plugin type cannot be changed. Remove the instance and add it again with the plugin you want.";

    /// <summary>The 400 answered to an add that names no type.</summary>
    internal static IResult RequiredResult() => ToResult(RequiredMessage);

    /// <summary>
    /// An update passes when it omits the type or no stored record exists; only a type differing
    /// from the stored one (ignoring case) is refused with 400.
    /// </summary>
    internal static IResult? RefuseChange(ConfigService config, string id, string? type) =>
        type is not null
        && config.FindById(id) is { } existing
        && !string.Equals(type, existing.Type, StringComparison.OrdinalIgnoreCase)
            ? ToResult(ChangeMessage)
            : null;

    /// <summary>The body names the field as "type" so clients can attach the message to the right input.</summary>
    private static IResult ToResult(string message) =>
        Results.BadRequest(new { error = message, field = Field });
}
