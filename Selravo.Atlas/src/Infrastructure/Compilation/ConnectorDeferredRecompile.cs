/*
 * Recompiles deferred domains once their connector becomes available. On each call it scans a
 * snapshot of the pending (branch, domain) entries and checks whether all of an entry's binding
 * paths now resolve. It removes each ready entry from the shared map before compiling, and
 * compiles the ready entries one at a time. A NotFound compile failure prunes the stored compiled
 * record; other failures and exceptions are logged and the record is kept. Entries that are not
 * ready stay pending for a later call.
 */
namespace Selravo.Atlas.Infrastructure.Compilation;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;

public static class ConnectorDeferredRecompile
{
    public static async Task OnConnectorAdvertisedAsync(
        ConcurrentDictionary<(string Branch, string Domain), IReadOnlyList<string>> pending,
        ICompiledWorldRecordStore recordStore,
        Func<string, bool> isBindingPathResolved,
        Func<string, string, CancellationToken, Task<Result<CompileResult>>> compile,
        ILogger logger,
        CancellationToken ct)
    {
        // Iterating a snapshot lets other threads add or remove entries while this loop awaits
        // compiles.
        foreach (KeyValuePair<(string branch, string domain), IReadOnlyList<string>> entry in pending.ToArray())
        {
            (string branch, string domain) key = entry.Key;
            IReadOnlyList<string> bindingPaths = entry.Value;

            // Cancellation is checked only between entries, and the method then returns without
            // throwing.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (!IsReady(bindingPaths, isBindingPathResolved))
            {
                continue;
            }

            // Removing before compiling means that when two calls both find an entry ready, only
            // the one whose removal succeeds compiles it. A failed compile does not put the entry
            // back.
            if (!pending.TryRemove(key, out _))
            {
                continue;
            }

            await CompileNowReadyDomainAsync(key.branch, key.domain, recordStore, compile, logger, ct);
        }
    }

    /// <summary>
    /// An entry with no binding paths counts as ready.
    /// </summary>
    private static bool IsReady(IReadOnlyList<string> bindingPaths, Func<string, bool> isBindingPathResolved)
        => bindingPaths.Count == 0 || bindingPaths.All(isBindingPathResolved);

    private static async Task CompileNowReadyDomainAsync(
        string branch,
        string domain,
        ICompiledWorldRecordStore recordStore,
        Func<string, string, CancellationToken, Task<Result<CompileResult>>> compile,
        ILogger logger,
        CancellationToken ct)
    {
        try
        {
            // The compile delegate takes the domain first, then the branch.
            Result<CompileResult> result = await compile(domain, branch, ct);
            if (result.IsFailure)
            {
                if (result.Error.ErrorCode == ErrorType.NotFound)
                {


                    recordStore.Remove(branch, domain);
                    logger.LogInformation(
                        "Deferred recompile: pruned stale record for {Branch}/{Domain} ({Reason}).",
                        branch, domain, result.Error.Message);
                }
                else
                {
                    logger.LogWarning(
                        "Deferred recompile: {Branch}/{Domain} failed to recompile now that its connector is available ({Reason}); keeping its record for the next restart.",
                        branch, domain, result.Error.Message);
                }
                return;
            }

            logger.LogInformation(
                "Deferred recompile: recompiled {Branch}/{Domain} now that its connector is available.",
                branch, domain);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(
                ex,
                "Deferred recompile: {Branch}/{Domain} failed to recompile; keeping its record for the next restart.",
                branch, domain);
        }
    }
}
