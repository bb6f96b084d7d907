/*
 * Reports a gap in a file's migration chain. It records the file, the version found, the target
 * and the missing step version. Its message asks for that step to be added, or for the backup at
 * the path that ConfigFileWriter.BackupPathFor derives from the file and found version to be
 * restored.
 */
using Selravo.Core.Configuration;

namespace Selravo.Core.Configuration.Migration;

public sealed class MigrationStepMissingException : InvalidOperationException
{
    public MigrationStepMissingException(string configFile, SemVer versionFound, SemVer targetVersion, SemVer missingVersion)
        : base(
            $"Cannot migrate '{configFile}': the document is at envelope version {versionFound} and the " +
            $"target is {targetVersion}, but no migration step is registered for version {missingVersion}. " +
            $"Author an IDocumentMigration with TargetConfigFile = '{configFile}' and " +
            $"Version = {missingVersion}, or, IF an earlier migration of this file left one, restore it " +
            $"from {ConfigFileWriter.BackupPathFor(configFile, versionFound)}.")
    {
        // The values are exposed as properties so callers can act on them without parsing the
        // message.
        ConfigFile = configFile;
        VersionFound = versionFound;
        TargetVersion = targetVersion;
        MissingVersion = missingVersion;
    }

    public string ConfigFile { get; }

    public SemVer VersionFound { get; }

    public SemVer TargetVersion { get; }

    public SemVer MissingVersion { get; }
}
