using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Testable core of startup auto-recompile. Given the compiled-world records persisted by
/// a prior run, it recompiles every domain that can be compiled now, defers every
/// connector-dependent domain (those that bind to a connector rowset) for connector-advertised recompile,
/// and prunes records whose data is gone. Each record is handled independently and a failure on one
/// domain never prevents the rest from being processed.
/// </summary>
public static class StartupAutoRecompile
{
    /// <summary>
    /// Every record ends in exactly one of these outcomes, and each outcome feeds one count in
    /// StartupAutoRecompileOutcome.
    /// </summary>
    private enum RecordOutcome
    {
        Recompiled,
        Deferred,
        Failed,
        Pruned,
    }

    /// <summary>
    /// Back-compatibility facade over <see cref="RunDetailedAsync"/>: returns only the connector-dependent
    /// records that should remain deferred.
    /// </summary>
    public static async Task<IReadOnlyList<CompiledWorldRecord>> RunAsync(
        IReadOnlyList<CompiledWorldRecord> records,
        ICompiledWorldRecordStore recordStore,
        Func<string, string, CancellationToken, Task<Result<bool>>> classifyConnectorDependent,
        Func<string, string, CancellationToken, Task<Result<CompileResult>>> compile,
        ILogger logger,
        CancellationToken ct)
    {
        // This returns only the deferred list. The counts and the Cancelled flag are dropped, so a
        // caller cannot tell a cancelled pass from a finished one.
        var outcome = await RunDetailedAsync(
            records, recordStore, classifyConnectorDependent, compile, logger, ct);
        return outcome.Deferred;
    }

    /// <summary>
    /// Processes each record. Before a record is attempted, a cancellation check stops the loop cleanly:
    /// the remaining records are left untouched in the store for the next restart. Returns a
    /// <see cref="StartupAutoRecompileOutcome"/> carrying the re-deferred records, the processed
    /// per-category counts, and a cancelled flag.
    /// </summary>
    public static async Task<StartupAutoRecompileOutcome> RunDetailedAsync(
        IReadOnlyList<CompiledWorldRecord> records,
        ICompiledWorldRecordStore recordStore,
        Func<string, string, CancellationToken, Task<Result<bool>>> classifyConnectorDependent,
        Func<string, string, CancellationToken, Task<Result<CompileResult>>> compile,
        ILogger logger,
        CancellationToken ct)
    {
        var deferred = new List<CompiledWorldRecord>();
        var recompiled = 0;
        var failed = 0;
        var pruned = 0;

        // Records are handled one at a time, in the order given. A domain's compile is awaited
        // before the next domain is classified.
        foreach (var record in records)
        {
            // The check runs only between records. A record already in progress finishes, or
            // throws on its own token. Records not yet reached are neither counted nor touched in
            // the store.
            if (ct.IsCancellationRequested)
            {
                logger.LogInformation(
                    "Auto-recompile: cancelled before processing {Branch}/{Domain}; remaining records will retry next restart.",
                    record.Branch, record.Domain);
                // The deferred list and counts cover only the records handled before cancellation.
                return new StartupAutoRecompileOutcome(deferred, recompiled, failed, pruned, Cancelled: true);
            }

            var outcome = await ProcessOneAsync(record, recordStore,
                classifyConnectorDependent, compile, logger, ct);
            switch (outcome)
            {
                case RecordOutcome.Deferred:
                    deferred.Add(record);
                    break;
                case RecordOutcome.Recompiled:
                    recompiled++;
                    break;
                case RecordOutcome.Pruned:
                    pruned++;
                    break;
                // Failed, and any outcome not listed above, is counted as failed. A failed record
                // stays in the store.
                default:
                    failed++;
                    break;
            }
        }

        return new StartupAutoRecompileOutcome(deferred, recompiled, failed, pruned, Cancelled: false);
    }

    private static async Task<RecordOutcome> ProcessOneAsync(
        CompiledWorldRecord record,
        ICompiledWorldRecordStore recordStore,
        Func<string, string, CancellationToken, Task<Result<bool>>> classifyConnectorDependent,
        Func<string, string, CancellationToken, Task<Result<CompileResult>>> compile,
        ILogger logger,
        CancellationToken ct)
    {
        Result<bool> classify;
        try
        {
            classify = await classifyConnectorDependent(record.Domain, record.Branch, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex,
                "Auto-recompile: failed to classify {Branch}/{Domain}; keeping its record for the next restart.",
                record.Branch, record.Domain);
            return RecordOutcome.Failed;
        }

        if (classify.IsFailure)
        {
            // NotFound is the only error taken to mean the domain's data is gone. Any other error
            // keeps the record so a transient problem does not lose it.
            if (classify.Error.ErrorCode == ErrorType.NotFound)
            {
                // This call sits outside any try, so an exception from the store's Remove
                // propagates out of the pass.
                PruneDeadRecord(record, recordStore, classify.Error.Message, logger);
                return RecordOutcome.Pruned;
            }

            logger.LogWarning(
                "Auto-recompile: could not classify {Branch}/{Domain} ({Reason}); keeping its record for the next restart.",
                record.Branch, record.Domain, classify.Error.Message);
            return RecordOutcome.Failed;
        }

        // A deferred record is not compiled here. It stays in the store and is returned to the
        // caller to wait for its connector.
        if (classify.Value)
        {
            logger.LogInformation(
                "Auto-recompile: {Branch}/{Domain} is connector-dependent; deferring until its connector advertises.",
                record.Branch, record.Domain);
            return RecordOutcome.Deferred;
        }

        try
        {
            var result = await compile(record.Domain, record.Branch, ct);
            if (result.IsFailure)
            {
                // A domain can disappear between classification and compile, so NotFound is
                // checked again here.
                if (result.Error.ErrorCode == ErrorType.NotFound)
                {
                    // This call is inside the surrounding try, so an exception from Remove here is
                    // caught below and counted as Failed.
                    PruneDeadRecord(record, recordStore, result.Error.Message, logger);
                    return RecordOutcome.Pruned;
                }

                logger.LogWarning(
                    "Auto-recompile: {Branch}/{Domain} failed to recompile ({Reason}); keeping its record for the next restart.",
                    record.Branch, record.Domain, result.Error.Message);
                return RecordOutcome.Failed;
            }

            logger.LogInformation("Auto-recompile: recompiled {Branch}/{Domain}.", record.Branch, record.Domain);
            return RecordOutcome.Recompiled;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex,
                "Auto-recompile: {Branch}/{Domain} failed to recompile; keeping its record for the next restart.",
                record.Branch, record.Domain);
            return RecordOutcome.Failed;
        }
    }

    private static void PruneDeadRecord(
        CompiledWorldRecord record,
        ICompiledWorldRecordStore recordStore,
        string reason,
        ILogger logger)
    {
        // Only the (branch, domain) entry is removed. No other state for the domain is touched.
        recordStore.Remove(record.Branch, record.Domain);
        logger.LogInformation(
            "Auto-recompile: pruned stale record for {Branch}/{Domain} ({Reason}).",
            record.Branch, record.Domain, reason);
    }
}

/// <summary>
/// Summary of a <see cref="StartupAutoRecompile.RunDetailedAsync"/> pass: the connector-dependent records
/// to keep deferred, the number that recompiled, failed, or were pruned, and whether the pass was
/// interrupted by cancellation.
/// </summary>
public sealed record StartupAutoRecompileOutcome(
    IReadOnlyList<CompiledWorldRecord> Deferred,
    int Recompiled,
    int Failed,
    int Pruned,
    bool Cancelled)
{
    /// <summary>The number of records the pass actually handled (recompiled, deferred, failed, or pruned).</summary>
    public int Processed => Recompiled + Deferred.Count + Failed + Pruned;
}
