using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Licensing;

/// <summary>
/// Atlas model-size limit checks against the <see cref="Selravo.Core.Licensing.ILicenseContext"/>:
/// ontology-type (registry) checks at branch/domain check-in and open, and an
/// instance-count check at entity-instance check-in.
/// </summary>
internal interface IAtlasLicenseGate
{
    /// <summary>
    /// Counts the entity, relationship, and property types in a domain's compiled
    /// ontology on the given branch and denies above the licensed limit. Warns at
    /// ≥90% via the context. Returns failure when the world can't be resolved.
    /// Function definitions are deliberately not counted (deployment capacity,
    /// see model-foundation-plan).
    /// </summary>
    Task<Result> CheckTypesAsync(string domain, string branch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Denies a commit whose resulting entity-instance total would exceed the
    /// instance limit. <paramref name="proposedComposedTotal"/> is the total for
    /// the domain *after* the edit is applied. Pure context evaluation — no
    /// repository access. Warns at ≥90% via the context.
    /// </summary>
    Result CheckInstances(int proposedComposedTotal);
}
