/*
 * Checks that reject a set of document migration steps, each throwing InvalidOperationException
 * with a message that names the offending steps or versions. MigrationRunnerSet.Build runs the
 * duplicate and release-ceiling checks for each config file. The header check runs every step
 * against a sample document and inspects what comes back.
 */
using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

public static class MigrationCoverage
{
    public static void AssertDocumentChainComplete(IReadOnlyList<IDocumentMigration> steps)
    {
        // Only duplicate versions are checked here; "envelope migration" is the label used in the
        // error text.
        AssertNoDuplicateVersion(steps.Select(s => s.Version), "envelope migration");
    }

    public static void AssertNoStepWritesTheVersionHeader(
        IEnumerable<IDocumentMigration> steps, JsonObject probe, IMigrationContext ctx)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(ctx);
        foreach (var step in steps)
        {
            // Each step gets its own deep copy, so the probe stays unchanged and no step sees
            // another step's output.
            var attempt = (JsonObject)probe.DeepClone();
            var result = step.Up(attempt, ctx);
            // The returned object is inspected rather than the clone, because Up may return a
            // different node.
            if (result.ContainsKey("version"))
            {
                throw new InvalidOperationException(
                    $"{step.GetType().Name}.Up wrote 'version' - only StampPass may.");
            }

            if (result.ContainsKey("schemas"))
            {
                throw new InvalidOperationException(
                    $"{step.GetType().Name}.Up wrote 'schemas' - a settings.config step has " +
                    "no schema axis of its own to seed.");
            }
        }
    }

    public static void AssertNoStepAboveRelease(IEnumerable<IDocumentMigration> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // A step whose version equals ReleaseVersion.Current passes; only strictly greater
        // versions are collected.
        var above = steps.Where(s => s.Version > ReleaseVersion.Current)
            .Select(s => $"{s.GetType().Name}={s.Version}")
            .ToList();

        if (above.Count > 0)
        {
            throw new InvalidOperationException(
                $"Migration step(s) declare a version above this release ({ReleaseVersion.Current}): " +
                $"{string.Join(", ", above)}. A step names the release its shape was introduced in, " +
                "and cannot name one that has not shipped. If this reads 'ReleaseVersion.Current', " +
                "that is the defect: pin the literal.");
        }
    }

    private static void AssertNoDuplicateVersion(IEnumerable<SemVer> versions, string kind)
    {
        // Grouping uses SemVer equality. For versions 1.2.0, 1.2.0 and 1.3.0, the error reports
        // 1.2.0 once, however often it repeats.
        var duplicates = versions.GroupBy(v => v)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.ToString())
            .ToList();

        if (duplicates.Count > 0)
        {
            throw new InvalidOperationException(
                $"Duplicate {kind} version(s): {string.Join(", ", duplicates)}. " +
                "Each version's step must be declared exactly once.");
        }
    }
}
