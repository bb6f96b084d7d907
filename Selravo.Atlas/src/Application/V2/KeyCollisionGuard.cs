using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// ADR-060 "One key, one kind". All ontology element kinds share a single URN
/// namespace per domain (the Class and Property kind registries), so a creating
/// op can land on a key that already holds a different kind — its sibling
/// registry write would otherwise silently overwrite it. The existing element is
/// never touched; rejecting the create is the fix (ADR-088 §5). Create/add paths
/// only — rename/move are out of scope.
/// </summary>
internal static class KeyCollisionGuard
{
    /// <summary>
    /// Returns a conflict error when <paramref name="uri"/> already holds an
    /// element of a different kind than the one being created; null when the key
    /// is free or already the same kind (allowed — the "create or update"
    /// contract). DataType/Function keys live in their own registries and never
    /// collide here.
    /// </summary>
    public static Error? CrossKind(
        IOntologyStore ontology, string uri, string creatingKind, string errorPrefix, string verb = "create")
    {
        // A null kind means the key is free. Kinds compare ordinally, so they must match exactly,
        // including case.
        var existing = ontology.DescribeSubjectKind(uri);
        // The same kind on the same key is allowed so that create-or-update callers can rewrite
        // their own element.
        if (existing is null || string.Equals(existing, creatingKind, StringComparison.Ordinal))
            return null;

        return new Error(
            $"{errorPrefix}.KeyCollision",
            $"Cannot {verb} {creatingKind} '{UrnHelper.ExtractLocalName(uri)}': the key '{uri}' " +
            $"is already used by a {existing}. All element kinds (Types, Properties, " +
            "Relationships, Data Types, Functions) share one URN namespace per domain.",
            ErrorType.AlreadyExists);
    }
}
