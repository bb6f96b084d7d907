/*
 * Builds one MigrationRunner for each config file that the document steps target, with lookup that
 * ignores case. Each runner first applies that file's document migrations, then any
 * caller-supplied passes for the file, and finally a StampPass for the current release, which
 * always comes last.
 */
namespace Selravo.Core.Configuration.Migration;

public sealed class MigrationRunnerSet
{
    private readonly Dictionary<string, MigrationRunner> _runnersByFile;

    private MigrationRunnerSet(Dictionary<string, MigrationRunner> runnersByFile)
    {
        _runnersByFile = runnersByFile;
    }

    public MigrationRunner For(string configFile)
    {
        // Returns null for a file that no document step targets.
        return _runnersByFile.TryGetValue(configFile, out var runner) ? runner : null;
    }

    public IReadOnlyCollection<string> ConfigFiles => _runnersByFile.Keys;

    public static MigrationRunnerSet Build(
        IReadOnlyList<IDocumentMigration> documentSteps,
        Func<string, IReadOnlyList<IMigrationPass>> passesAfterDocumentMigration = null)
    {
        var runners = new Dictionary<string, MigrationRunner>(StringComparer.OrdinalIgnoreCase);

        // Distinct keeps the first spelling seen, and that spelling becomes the key listed by
        // ConfigFiles.
        foreach (var file in documentSteps.Select(s => s.TargetConfigFile).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var forFile = documentSteps.Where(s => string.Equals(s.TargetConfigFile, file,
                StringComparison.OrdinalIgnoreCase)).ToList();

            // Validation runs per file, so two files may reuse a version but one file may not; any
            // failure aborts the whole build.
            MigrationCoverage.AssertDocumentChainComplete(forFile);
            MigrationCoverage.AssertNoStepAboveRelease(forFile);

            var passes = new List<IMigrationPass> { new DocumentMigrationPass(file, forFile) };
            if (passesAfterDocumentMigration is not null)
            {
                passes.AddRange(passesAfterDocumentMigration(file));
            }

            passes.Add(new StampPass(ReleaseVersion.Current));

            runners[file] = new MigrationRunner(passes);
        }

        return new MigrationRunnerSet(runners);
    }
}
