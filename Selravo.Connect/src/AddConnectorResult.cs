
namespace Selravo.Connect;

/// <summary>
/// Outcome of <see cref="IConnectCommands.AddConnectorAsync"/>.
/// </summary>
/// <remarks>
/// A refused Add means no instance was created and <see cref="Instance"/> is null. <see cref="ModeRefusal"/>
/// identifies an Add refused for its authentication mode. <see cref="TypeMissing"/> identifies an Add that named
/// no plugin type.
/// </remarks>
/// <param name="Instance">The new instance, or null when refused.</param>
/// <param name="Error">The refusal message, or null on success.</param>
public sealed record AddConnectorResult(ConnectorInstanceConfig? Instance, string? Error)
{
    /// <summary>
    /// Success — the newly-created instance.
    /// </summary>
    /// <param name="instance">The new instance.</param>
    /// <returns>A successful <see cref="AddConnectorResult"/>.</returns>
    public static AddConnectorResult Ok(ConnectorInstanceConfig instance) => new(instance, null);

    /// <summary>
    /// Refusal.
    /// </summary>
    /// <param name="error">The refusal message.</param>
    /// <returns>A refused <see cref="AddConnectorResult"/>.</returns>
    public static AddConnectorResult Refused(string error) => new(null, error);

    /// <summary>
    /// Refusal carrying the structured reason, for a refused authentication mode.
    /// </summary>
    /// <param name="refusal">The refusal the host returned.</param>
    /// <returns>A refused <see cref="AddConnectorResult"/> with <see cref="ModeRefusal"/> set.</returns>
    public static AddConnectorResult Invalid(global::Selravo.Core.API.HostSettings.ConnectionAuthModeRefusal refusal) =>
        new(null, refusal.Message) { ModeRefusal = refusal };

    /// <summary>
    /// Refusal because the Add named no plugin type.
    /// </summary>
    /// <returns>A refused <see cref="AddConnectorResult"/> with <see cref="TypeMissing"/> set.</returns>
    public static AddConnectorResult NoType() => new(
        null,
        "A plugin type is required. It is set when the instance is added and cannot be changed later.") { TypeMissing = true };

    /// <summary>
    /// The refused authentication mode, when the Add was refused for that and not for another reason.
    /// </summary>
    /// <example><c>new AddConnectorResult(null, message) { ModeRefusal = refusal }</c></example>
    public global::Selravo.Core.API.HostSettings.ConnectionAuthModeRefusal? ModeRefusal { get; init; }

    /// <summary>
    /// Whether the request named no plugin type, where <see cref="ModeRefusal"/> says the same of the mode.
    /// </summary>
    /// <example><c>AddConnectorResult.NoType()</c></example>
    public bool TypeMissing { get; init; }

    /// <summary>
    /// Whether the request itself was invalid — a refused authentication mode or a missing plugin type.
    /// </summary>
    /// <example><c>!result.IsInvalid</c></example>
    public bool IsInvalid => ModeRefusal is not null || TypeMissing;
}
