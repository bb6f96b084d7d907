namespace Selravo.Explorer.Source.Abstractions.Connection;

/// <summary>
/// How long a source plugin trusts a connection answer before it has to be established again.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>A successful verification is reused for <see cref="VerifiedFor"/>.</item>
/// <item>A failed verification is reused for <see cref="FailureRetryAfter"/> before it is retried.</item>
/// <item>
/// A closed link is reported as unreachable for <see cref="ClosedTrustedFor"/>, measured from when it
/// closed; after that the tracker no longer answers for it.
/// </item>
/// </list>
/// </remarks>
public sealed record LiveConnectionOptions(
    TimeSpan VerifiedFor,
    TimeSpan FailureRetryAfter,
    TimeSpan ClosedTrustedFor)
{
    /// <summary>
    /// The failure window is shorter than the success window so a failure is retried sooner than a
    /// success is re-checked.
    /// </summary>
    public static LiveConnectionOptions Default { get; } = new(
        VerifiedFor: TimeSpan.FromMinutes(5),
        FailureRetryAfter: TimeSpan.FromMinutes(1),
        ClosedTrustedFor: TimeSpan.FromSeconds(60));
}
