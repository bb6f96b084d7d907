/*
 * Gathers raw historical data for a set of item references that may span several sources. Gather
 * groups the references by their Id, resolves each group's running source instance from the
 * registry, and asks that instance for raw streams between start and end. The streams from every
 * group go into one list. If a group's source has no running instance, or that instance cannot
 * read raw data, the whole call fails and streams already gathered are discarded.
 */
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Providers.Orchestrators;

/// <summary>
/// Server-side orchestration for the raw / table read path. Instances are
/// resolved from the <see cref="PluginInstanceRegistry{TInstance}"/> at request
/// time; the read is aborted when a source has no running instance or its
/// instance does not support raw reads.
/// </summary>
internal sealed class RawDataOrchestrator
{
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SourceConfigService _configService;
    private readonly ILogger<RawDataOrchestrator> _logger;

    public RawDataOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SourceConfigService configService,
        ILogger<RawDataOrchestrator> logger)
    {
        _instances = instances;
        _configService = configService;
        _logger = logger;
    }

    public Result<IReadOnlyList<ItemReferenceRawStream>> Gather(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // The capacity is only a sizing hint; ReadRaw may return any number of streams per group.
        var streams = new List<ItemReferenceRawStream>(references.Count);
        // Each source is resolved once and gets a single ReadRaw call; for example, ids A, B, A
        // give two calls, one for A with two references and one for B with one.
        foreach (var group in references.GroupBy(r => r.Id))
        {
            var instance = _instances.Resolve(group.Key)?.Instance;
            if (instance is null)
            {
                // The log identity is scoped to this block, so it tags only this warning.
                using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(group.Key));
                 _logger.LogWarning(
                    "Table aborted — no running instance for source '{Id}'.", group.Key);
                return Result.Failure<IReadOnlyList<ItemReferenceRawStream>>(
                    Error.EntityNotFound("Source", group.Key));
            }
            if (instance is not ICanReadRaw reader)
            {
                using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(group.Key));
                _logger.LogWarning(
                    "Table aborted — source '{Id}' is running as '{Type}' but that loaded plugin build does not implement ICanReadRaw (stale assembly?).",
                    group.Key, instance.GetType().AssemblyQualifiedName);
                return Result.Failure<IReadOnlyList<ItemReferenceRawStream>>(
                    new Error(
                        "Error.SourceRawUnsupported",
                        $"Source '{group.Key}' is running but its loaded plugin does not support raw/table reads (ICanReadRaw). The deployed source-plugin build is likely stale — rebuild the source plugin so the host loads the current assembly.",
                        Core.Domain.Abstractions.ErrorType.Validation));
            }
            // The spread copies the group into a collection, and AddRange enumerates the returned
            // streams immediately.
            streams.AddRange(reader.ReadRaw([.. group], start, end, ct));
        }
        // An empty reference list reaches this line and returns success with an empty list.
        return Result.Success<IReadOnlyList<ItemReferenceRawStream>>(streams);
    }
}
