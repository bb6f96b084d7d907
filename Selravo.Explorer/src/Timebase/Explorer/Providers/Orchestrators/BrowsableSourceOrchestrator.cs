using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Microsoft.Extensions.Logging;

namespace Selravo.Explorer.Providers.Orchestrators;

/// <summary>
/// Browse and search requests are routed to the <i>instance</i> the user picked in
/// the source dropdown — they do not fan out across every running source of the
/// same plugin type.
///
/// <para><b>Health.</b> Each browse/search call funnels its outcome into the
/// shared <see cref="SourceHealthTracker"/>: a success with content marks the
/// source healthy on the <c>browse</c> surface, a failure marks it unhealthy with
/// the described reason, and a throw reports
/// <see cref="PluginFailure.Describe"/>'s cause.</para></summary>
internal sealed class BrowsableSourceOrchestrator
{
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SourceConfigService _configService;
    private readonly ILogger<BrowsableSourceOrchestrator> _logger;
    private readonly int _timeoutMs;
    private readonly SourceHealthTracker _health;

    public BrowsableSourceOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SourceConfigService configService,
        ILogger<BrowsableSourceOrchestrator> logger,
        SourceHealthTracker health,
        int timeoutMs)
    {
        _instances = instances;
        _configService = configService;
        _logger = logger;
        _health = health;
        _timeoutMs = timeoutMs;
    }

    // ---- Single-source APIs (nodes controller) -----------------------------------------

    public Task<Result<IList<SourceNode>>> GetChildrenAsync(string sourceId, string parentId, CancellationToken ct)
    {
        // An unknown source id, one with no running instance, or one that cannot browse all give
        // the same EntityNotFound failure; Resolve has already logged which case it was.
        var plugin = Resolve(sourceId);
        return plugin is not null
            ? Observed(sourceId, plugin.GetChildrenAsync(parentId, ct))
            : Task.FromResult(Result.Failure<IList<SourceNode>>(
                Error.EntityNotFound("Source", sourceId)));
    }

    public Task<Result<SearchResultPage<SourceNode>>> SearchAsync(
        string sourceId, SourceSearchRequest request, CancellationToken ct)
    {
        var plugin = Resolve(sourceId);
        return plugin is not null
            ? Observed(sourceId, plugin.SearchAsync(request, ct))
            : Task.FromResult(Result.Failure<SearchResultPage<SourceNode>>(
                Error.EntityNotFound("Source", sourceId)));
    }

    // ---- Cross-source search (nodes controller, ?cross=true) ---------------------------

    /// <summary>
    /// Fans out across every running source that can browse, bounds each leg with
    /// a per-source timeout, and returns one <see cref="SourceSearchGroup"/> per
    /// source <i>in registry order</i> (so the client renders groups
    /// deterministically). A failed or timed-out source yields a grouped outcome
    /// rather than failing the whole request. The outer <paramref name="ct"/> is
    /// the caller's request token (HTTP disconnect / shutdown); its cancellation
    /// is never absorbed as a timeout and propagates out of this method.
    /// </summary>
    public async Task<IReadOnlyList<SourceSearchGroup>> SearchAllAsync(
        SourceSearchRequest request, CancellationToken ct)
    {
        var browsable = _instances.SnapshotBrowsable();

        // Each leg gets its own token linked to the request token, so one source timing out
        // cancels only its own search while a request cancellation still reaches every leg.
        var tasks = browsable.Select(async t =>
        {
            // Disposing the linked source at the end of the leg unhooks it from the request token
            // and stops its timer, whatever way the leg ends.
            using var perSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perSource.CancelAfter(_timeoutMs);

            try
            {
                var page = await t.Instance.SearchAsync(request, perSource.Token);

                // A successful but empty page (a search with no matches) leaves
                // the last reading as it is, as a single-source call does.
                if (page.IsSuccess && page.Value?.Items?.Count > 0)
                    _health.ReportHealthy(t.Id, "browse");
                else if (!page.IsSuccess)
                    _health.ReportUnhealthy(t.Id, "browse", DescribeResult(page.Error));

                return page.IsSuccess
                    ? new SourceSearchGroup(t.Id, page.Value!, SourceSearchStatus.Ok)
                    : new SourceSearchGroup(t.Id, EmptyPage(), SourceSearchStatus.Failed);
            }
            catch (OperationCanceledException) when (perSource.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                using var _ = LogIdentity.PushOneOff(_configService.BuildLogIdentity(t.Id));
                _logger.LogWarning(
                    "Cross-source search timed out for source '{SourceId}' after {TimeoutMs} ms.",
                    t.Id, _timeoutMs);
                // A timeout is logged but not reported to the health tracker, so the source's last
                // reading on the browse surface stays as it was.
                return new SourceSearchGroup(t.Id, EmptyPage(), SourceSearchStatus.TimedOut);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                using (LogIdentity.PushOneOff(_configService.BuildLogIdentity(t.Id)))
                {
                    _logger.LogWarning(ex, "Cross-source search failed for source '{SourceId}'.", t.Id);
                }
                _health.ReportUnhealthy(t.Id, "browse", PluginFailure.Describe(ex));
                return new SourceSearchGroup(t.Id, EmptyPage(), SourceSearchStatus.Failed);
            }
        });

        // Task.WhenAll returns results in the order the tasks were created, which keeps the groups
        // in registry order even when sources finish out of order.
        return await Task.WhenAll(tasks);
    }

    // ---- Health classification ----------------------------------------------------------

    /// <summary>
    /// Runs one browse/search call. A throw or a failed <see cref="Result{T}"/>
    /// reports the source unhealthy on the browse surface with the cause it gave,
    /// and a success with content proves it healthy again. "Successful, but empty"
    /// stays ambiguous, so the last reading on that surface is left exactly as it
    /// is rather than crowned healthy.
    /// </summary>
    private async Task<Result<T>> Observed<T>(string sourceId, Task<Result<T>> call)
    {
        Result<T> result;
        try
        {
            result = await call.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller's cancellation is not the source failing.
            throw;
        }
        catch (Exception ex)
        {
            _health.ReportUnhealthy(sourceId, "browse", PluginFailure.Describe(ex));
            throw;
        }

        // A failure marks the source unhealthy; a success marks it healthy only when it carries
        // content, so an empty success leaves the last reading as it is.
        if (!result.IsSuccess)
            _health.ReportUnhealthy(sourceId, "browse", DescribeResult(result.Error));
        else if (!IsEmpty(result.Value))
            _health.ReportHealthy(sourceId, "browse");

        return result;
    }

    // A collection or a page that holds nothing.
    private static bool IsEmpty<T>(T? value) => value switch
    {
        null => true,
        System.Collections.ICollection c => c.Count == 0,
        SearchResultPage<SourceNode> p => p.Items is null || p.Items.Count == 0,
        _ => false,
    };

    /// <summary>
    /// The cleaned description of a failed <see cref="Result{T}"/>, or a fallback
    /// when it carries none.
    /// </summary>
    private static string DescribeResult(object? error)
    {
        var text = error?.ToString();
        // A null error or one whose text is empty gets the fixed fallback message, so the tracker
        // never records a blank reason.
        return text is { Length: > 0 } ? PluginFailure.Clean(text) : "The source returned a failure with no reason.";
    }

    private static SearchResultPage<SourceNode> EmptyPage() =>
        new(Array.Empty<SourceNode>(), null, null, false);

    // ---- Plugin resolution ------------------------------------------------------------

    /// <summary>
    /// Resolves the browsable plugin for a source id, or logs a warning under the
    /// source's own logging policy and returns null. Returns null also when the
    /// source has no running instance.
    /// </summary>
    private ICanBrowse? Resolve(string sourceId)
    {
        var plugin = _instances.Resolve(sourceId)?.Instance;
        if (plugin is ICanBrowse browsable)
            return browsable;

        // The log identity is pushed only for the warning paths; a resolved browsable plugin
        // returns before it.
        using var _ = LogIdentity.PushOneOff(_configService.BuildLogIdentity(sourceId));
        if (plugin is null)
            _logger.LogWarning("Source '{SourceId}' has no running instance to browse.", sourceId);
        else
            _logger.LogWarning("Source '{SourceId}' instance does not implement ICanBrowse.", sourceId);
        return null;
    }
}
