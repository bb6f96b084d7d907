using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Stores the reference files of a skill.</summary>
public interface ISkillFileStore
{
    /// <summary>Saves <paramref name="files"/> into the skill's directory.</summary>
    Task<IReadOnlyList<SkillFileMetadata>> SaveAsync(string skillDirectory, IReadOnlyList<SkillFileUpload> files, CancellationToken ct = default);

    /// <summary>Lists the skill's files.</summary>
    Task<IReadOnlyList<SkillFileMetadata>> ListAsync(string skillDirectory, CancellationToken ct = default);

    /// <summary>Deletes one file; false when it did not exist.</summary>
    Task<bool> DeleteAsync(string skillDirectory, string fileName, CancellationToken ct = default);
}
