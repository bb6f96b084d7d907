/*
 * Builds one descriptive entry for each injected source plugin module so a caller can list the
 * available source types. Configured source records are first counted per type name. Each module
 * is then paired with its assembly name and version, whether a schema can be built for its details
 * type, and how many records use its type name. A schema failure for one module is logged and does
 * not stop the listing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;
using IPluginModule = Selravo.Core.Plugins.Abstractions.IPluginModule;
using ITestablePlugin = Selravo.Core.Plugins.Abstractions.ITestablePlugin<Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePluginContext>;
using Microsoft.Extensions.Logging;

namespace Selravo.Explorer.Application.Sources;

internal sealed class GetPluginsHandler(
    IEnumerable<ISourcePluginModule> modules,
    SourceConfigService config,
    ILogger<GetPluginsHandler> logger)
    : IQueryHandler<GetPluginsQuery, IList<PluginResponse>>
{
    public Task<Result<IList<PluginResponse>>> Handle(GetPluginsQuery request, CancellationToken ct)
    {
        // Records with a null or empty Type are skipped. Grouping is case-insensitive, so records
        // typed "Alpha" and "alpha" together count as 2. The dictionary keeps that comparer, so
        // the lookup below also ignores case.
        var counts = config.GetSourceRecords()
            .Where(r => !string.IsNullOrEmpty(r.Type))
            .GroupBy(r => r.Type, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), System.StringComparer.OrdinalIgnoreCase);

        var items = modules.Select(m =>
        {
            var asm = m.GetType().Assembly.GetName();
            var hasSchema = false;
            // If the generator throws, hasSchema stays false and a warning is logged instead of
            // the whole query failing. A null schema also counts as having no schema.
            try { hasSchema = SchemaGenerator.Generate(m.DetailsType) is not null; }
            catch (System.Exception ex)
            {
                logger.LogWarning(ex, "Schema generation failed for source type '{TypeName}'", m.TypeName);
            }

            // A blank display name falls back to the type name, and a missing assembly name or
            // version gets a fixed placeholder. A type name with no configured records gets an
            // InstanceCount of 0.
            return new PluginResponse(
                TypeName: m.TypeName,
                DisplayName: string.IsNullOrWhiteSpace(m.DisplayName) ? m.TypeName : m.DisplayName,
                Description: m.Description,
                Category: m.Category,
                DocsUrl: m.DocsUrl,
                AssemblyName: asm.Name ?? "(unknown)",
                AssemblyVersion: asm.Version?.ToString() ?? "0.0.0.0",
                HasSchema: hasSchema,
                InstanceCount: counts.TryGetValue(m.TypeName, out var c) ? c : 0,
                SupportsTest: m is ITestablePlugin);
        }).ToList();

        return Task.FromResult(Result.Success<IList<PluginResponse>>(items));
    }
}
