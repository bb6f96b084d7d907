/*
 * Collects context fragments from each registered provider in turn and joins them into one text
 * block. A failing provider is logged and skipped; only cancellation requested through the
 * caller's token propagates. When no fragments are collected, the result is an empty string.
 */
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

public class ContextAssemblyService : IContextAssembler
{
    private readonly IEnumerable<IContextProvider> _providers;
    private readonly ILogger<ContextAssemblyService> _logger;

    public ContextAssemblyService(
        IEnumerable<IContextProvider> providers,
        ILogger<ContextAssemblyService> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    public async Task<string> AssembleContextAsync(
        IDictionary<string, string> parameters,
        CancellationToken ct = default)
    {
        var allFragments = new List<ContextFragment>();

        foreach (var provider in _providers)
        {
            try
            {
                var fragments = await provider.GetContextAsync(parameters, ct);
                allFragments.AddRange(fragments);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Context provider {Provider} failed", provider.GetType().Name);
            }
        }

        if (allFragments.Count == 0)
        {
            return string.Empty;
        }

        // Fragments are sorted by ascending Priority and rendered as "## Name" followed by the
        // content, separated by a blank line; equal priorities keep provider order because OrderBy
        // is stable.
        return string.Join("\n\n", allFragments.OrderBy(f => f.Priority).Select(f => $"## {f.Name}\n{f.Content}"));
    }
}
