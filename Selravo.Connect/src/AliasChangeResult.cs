namespace Selravo.Connect;

/// <summary>
/// Outcome of <see cref="IConnectCommands.SetAliasAsync"/>.
/// </summary>
/// <param name="Found"><c>true</c> when the host knows the instance.</param>
/// <param name="Changed"><c>true</c> when the alias actually moved. Found but unchanged yields <c>false</c>.</param>
/// <param name="PreviousAlias">
/// The prior alias on a success. Lets a caller show “was X” without re-querying.
/// </param>
/// <param name="Error">
/// Failure message on an unsuccessful call. Always <c>null</c> when <see cref="Changed"/> is <c>true</c>.
/// </param>
public sealed record AliasChangeResult(bool Found, bool Changed, string? PreviousAlias, string? Error)
{
    /// <summary>
    /// Instance not found.
    /// </summary>
    /// <returns>A not-found <see cref="AliasChangeResult"/>.</returns>
    public static AliasChangeResult NotFound() => new(false, false, null, null);

    /// <summary>
    /// Refused by the host.
    /// </summary>
    /// <param name="error">The refusal message.</param>
    /// <returns>A refused <see cref="AliasChangeResult"/>.</returns>
    public static AliasChangeResult Refused(string error) => new(true, false, null, error);

    /// <summary>
    /// Found, but the supplied alias was identical to the current one.
    /// </summary>
    /// <param name="previousAlias">The unchanged alias.</param>
    /// <returns>An unchanged <see cref="AliasChangeResult"/>.</returns>
    public static AliasChangeResult Unchanged(string previousAlias) => new(true, false, previousAlias, null);

    /// <summary>
    /// The alias was changed.
    /// </summary>
    /// <param name="previousAlias">The prior alias.</param>
    /// <returns>A changed <see cref="AliasChangeResult"/>.</returns>
    public static AliasChangeResult Applied(string previousAlias) => new(true, true, previousAlias, null);
}
