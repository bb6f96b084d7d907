/*
 * Pairs a provider name with its list of tool names and descriptions.
 */
namespace Selravo.Core.Agent.Api;

public record ToolCatalogProviderResponse(string Name, List<ToolCatalogToolResponse> Tools);

public record ToolCatalogToolResponse(string Name, string Description);
