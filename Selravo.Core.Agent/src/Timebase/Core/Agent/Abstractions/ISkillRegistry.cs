using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>The skills known to the host.</summary>
public interface ISkillRegistry
{
    /// <summary>Every available skill.</summary>
    IEnumerable<SkillManifest> GetAvailableSkills();

    /// <summary>Skills matching <paramref name="query"/>.</summary>
    IEnumerable<SkillManifest> SearchSkills(string query);

    /// <summary>Loads the skill with the given name.</summary>
    SkillManifest LoadSkill(string skillName);

    /// <summary>Re-reads the skill definitions.</summary>
    void Reload();
}
