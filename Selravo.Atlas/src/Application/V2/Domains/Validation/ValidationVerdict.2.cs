namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Cached outcome of a validation run, keyed by branch + domain + HEAD sha.
/// </summary>
public sealed class ValidationVerdict
{
    /// <summary>
    /// The HEAD sha the run validated; a verdict applies only while HEAD is still this commit.
    /// </summary>
    public string Sha { get; }

    public DateTime CompletedAt { get; }

    public IReadOnlyList<ValidationError> Errors { get; }
}
