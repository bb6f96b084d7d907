/*
 * Builds connection outcomes for the reporter: Unreachable and Refused both yield Failed and
 * differ only in Definitive, false for Unreachable and true for Refused.
 */
namespace Selravo.Core.Plugins.Abstractions;
public sealed record PluginConnectionResult(
    PluginConnectionState State,
    string? Reason = null,
    bool Definitive = false)
{
    public static PluginConnectionResult Connecting(string? reason = null) =>
        new(PluginConnectionState.Connecting, reason);

    public static PluginConnectionResult Failed(string reason, bool definitive) =>
        new(PluginConnectionState.Failed, reason, definitive);

    public static PluginConnectionResult Unreachable(string reason) => Failed(reason, false);
    public static PluginConnectionResult Refused(string reason) => Failed(reason, true);

    public static PluginConnectionResult Connected { get; } = new(PluginConnectionState.Connected);

    /// <summary>
    /// NoResult is a single shared instance in the Connecting state with no reason, so by record
    /// value equality it equals Connecting() called without a reason.
    /// </summary>
    public static PluginConnectionResult NoResult { get; } = new(PluginConnectionState.Connecting);
}
