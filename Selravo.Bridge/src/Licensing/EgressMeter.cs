using Selravo.Core.Licensing;
using Selravo.Core.Metrics;

namespace Selravo.Bridge.Licensing;

/// <summary>
/// The licensed egress volume every dispatcher pump consults before it hands a batch to its
/// target. <see cref="Check"/> reserves the batch's bytes against the licence's windowed
/// <see cref="BridgeUsageMetrics.Egress"/> metric; within the licence the batch is sent (with a
/// warning past the limit, inside the tolerance), past it the batch is held until the window
/// resets, and a batch that no window could carry is dropped. A delivered batch is recorded
/// with <see cref="Complete"/>, one that was not is released with <see cref="Abandon"/>.
/// </summary>
public sealed class EgressMeter
{
    private readonly ILicenseEvaluator _evaluator;
    private readonly IUsageTracker? _usage;
    private readonly ILogger<EgressMeter> _log;
    private readonly Lock _gate = new();
    private long _reserved;
    private bool _warned;

    public EgressMeter(ILicenseEvaluator evaluator, ILogger<EgressMeter> log, IUsageTracker? usage = null)
    {
        _evaluator = evaluator;
        _log = log;
        _usage = usage;
    }

    /// <summary>Consults the licence for <paramref name="bytes"/> more egress, reserving them when admitted.</summary>
    public EgressGateDecision Check(long bytes)
    {
        lock (_gate)
        {
            var evaluation = _evaluator.Evaluate(BridgeUsageMetrics.Egress, _reserved + bytes);
            var current = (long)(_evaluator.CurrentUsage(BridgeUsageMetrics.Egress) ?? 0);
            switch (LicenseGate.ActionFor(evaluation))
            {
                case LicenseGateAction.Allow:
                    _reserved += bytes;
                    _warned = false;
                    return new EgressGateDecision(EgressGateOutcome.Send, current, bytes, null, null);

                case LicenseGateAction.AllowWithWarning:
                    _reserved += bytes;
                    var warning = LicenseGate.Describe(BridgeUsageMetrics.Egress, current + _reserved, evaluation);
                    if (!_warned)
                    {
                        _warned = true;
                        _log.LogWarning("Bridge egress is proceeding past a licence limit: {Reason}", warning);
                    }
                    return new EgressGateDecision(EgressGateOutcome.SendWithWarning, current, bytes, null, warning);

                default:
                    var reason = LicenseGate.Describe(BridgeUsageMetrics.Egress, current + _reserved + bytes, evaluation);
                    // A batch larger than the ceiling itself never fits a window: holding it would
                    // stall the instance for good.
                    var ceiling = evaluation.Threshold ?? evaluation.Limit;
                    var outcome = ceiling is { } wall && wall >= 0 && bytes > wall
                        ? EgressGateOutcome.Drop
                        : EgressGateOutcome.Hold;
                    return new EgressGateDecision(outcome, current, 0, evaluation.WindowResetsAt, reason);
            }
        }
    }

    /// <summary>Records a delivered batch: the licence window, the general and the instance's meters.</summary>
    public void Complete(string instanceId, EgressGateDecision decision)
    {
        lock (_gate)
        {
            _reserved = Math.Max(0, _reserved - decision.Reserved);
        }
        if (decision.Reserved <= 0)
            return;
        try
        {
            _evaluator.Record(BridgeUsageMetrics.Egress, decision.Reserved);
        }
        catch (InvalidOperationException ex)
        {
            // The active licence carries no windowed Egress metric to record against.
            _log.LogWarning("Bridge egress could not be recorded against the licence: {Reason}", ex.Message);
        }
        _usage?.Increment(BridgeUsageMetrics.Egress, decision.Reserved);
        _usage?.Increment(BridgeUsageMetrics.EgressTo(instanceId), decision.Reserved);
    }

    /// <summary>Releases the reservation of a batch that was not delivered.</summary>
    public void Abandon(EgressGateDecision decision)
    {
        lock (_gate)
        {
            _reserved = Math.Max(0, _reserved - decision.Reserved);
        }
    }

    /// <summary>Starts the instance's own meter at zero unless it already counts.</summary>
    public void TrackInstance(string instanceId)
    {
        var metric = BridgeUsageMetrics.EgressTo(instanceId);
        if (_usage is not null && _usage.Current(metric) is null)
            _usage.Seed(metric, 0);
    }

    /// <summary>Retires a deleted instance's meter.</summary>
    public void UntrackInstance(string instanceId)
        => _usage?.Remove(BridgeUsageMetrics.EgressTo(instanceId));
}
