/*
 * Holds a table of named model entries; each entry gives a provider and model id plus optional
 * key, endpoint, wire and generation, thinking and caching settings, left null when not given.
 */
namespace Selravo.Core.Agent.Providers;

public sealed class AgentModelConfig
{
    /// <summary>
    /// Keys compare case-sensitively here, since the default comparer is used.
    /// </summary>
    public Dictionary<string, ModelEntry> Models { get; set; } = [];

    public sealed class ModelEntry
    {
        public string Provider { get; set; } = string.Empty;
        public string ModelId { get; set; } = string.Empty;
        public string? ApiKey { get; set; }
        public string? Endpoint { get; set; }
        public string? Wire { get; set; }
        public float? Temperature { get; set; }
        public float? TopP { get; set; }
        public int? TopK { get; set; }
        public int? NumCtx { get; set; }
        public bool? ThinkingEnabled { get; set; }
        public int? ThinkingBudgetTokens { get; set; }
        public bool? PromptCachingEnabled { get; set; }
    }
}
