namespace Selravo.Core.Agent.Abstractions;

/// <summary>The set of models an agent may be authored against.</summary>
public interface IAgentModelCatalog
{
    /// <summary>Whether the catalog restricts the models an agent may use.</summary>
    bool IsManaged { get; }

    /// <summary>The models on offer.</summary>
    IReadOnlyList<AgentModelOption> Models { get; }

    /// <summary>The handle of the default model.</summary>
    string DefaultHandle { get; }

    /// <summary>Checks whether <paramref name="model"/> may be used for a newly created agent.</summary>
    AgentModelValidation ValidateForCreate(string model);
}
