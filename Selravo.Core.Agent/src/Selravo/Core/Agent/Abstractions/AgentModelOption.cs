namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// One selectable model available to the worker, as a <see cref="IAgentModelCatalog"/> reports
/// it. All-primitive, deliberately: the AOAI <c>/v1/models</c> catalog and the assistant dialog
/// both render these, and neither should have to reach into a provider or vendor SDK type.
/// </summary>
/// <param name="Handle">
/// The string a caller passes as <c>model</c> to select the model — the same shape
/// <c>WorkerConfig.Model</c> carries today (a model id, or an <c>{connection}:{model}</c>
/// compound for multi-provider hosts).
/// </param>
/// <param name="DisplayName">
/// Human-readable name. A provider with no brand display names the raw handle, so the catalog is
/// never forced to invent one.
/// </param>
public sealed record AgentModelOption(string Handle, string DisplayName);
