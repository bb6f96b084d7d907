namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Cache of validation verdicts, keyed by branch + domain + HEAD sha.
/// </summary>
public interface IValidationVerdictCache
{
    /// <summary>
    /// Lookup needs the exact sha, so a moved HEAD misses and forces a fresh run.
    /// </summary>
    bool TryGet(string branch, string domain, string sha, out ValidationVerdict verdict);

    /// <summary>
    /// Storing under the sha makes older verdicts unreachable once HEAD moves.
    /// </summary>
    void Set(string branch, string domain, string sha, ValidationVerdict verdict);
}
