using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Historian.Application.Collectors;

/// <summary>
/// Applies a <see cref="UpdateCollectorStatusCommand"/>: bumps the
/// <see cref="Selravo.Historian.Collectors.CollectorRegistry"/> row, then fans
/// changed state out on two channels (per ROADMAP §17.14 Workstream B,
/// Step 4):
///
/// - <see cref="CollectorStatusChangedNotification"/> — the UI's SSE
///   `/sse/collectors` payload. Published UNCONDITIONALLY on change.
///
/// - `UpdateDatasetStatusCommand` — the unified writer-health signal.
///   Bridges fold their connection-test result onto the dataset status
///   so the per-dataset writer-health overlay reflects what the
///   bridge actually probed. Published ONLY for GOOD-or-plugin-feed
///   sources: a Bad bridge source does NOT repaint the eventual
///   live-data dataset an operator attaches to it, but a plugin feed
///   ALIVE heartbeat (<see cref="Selravo.Historian.Collectors.CollectorRegistry.AnyRunningPluginFeeds"/>)
///   DOES.
/// </summary>
internal sealed class UpdateCollectorStatusCommandHandler : ICommandHandler<UpdateCollectorStatusCommand>
{
    private readonly Selravo.Historian.Collectors.CollectorRegistry _registry;
    private readonly IMediator _mediator;

    /// <summary>
    /// Constructs the handler with its required collaborators.
    /// </summary>
    public UpdateCollectorStatusCommandHandler(
        Selravo.Historian.Collectors.CollectorRegistry registry,
        IMediator mediator)
    {
        _registry = registry;
        _mediator = mediator;
    }

    /// <inheritdoc />
    public async Task<Result> Handle(
        UpdateCollectorStatusCommand request,
        CancellationToken cancellationToken)
    {
        // Upsert runs before either publish, so a notification only goes out for a state already
        // recorded in the registry, and the same upsert result drives both the change check and
        // the payload.
        var upsert = _registry.Upsert(request.Dataset, request.Request);

        // Only re-publish on actual state-bucket changes. Timestamp-
        // only updates (e.g., a Running heartbeat that just bumps the
        // poll-cycle timestamp) would otherwise flood the UI SSE
        // channel with no-op events.
        if (upsert.Changed)
        {
            // IsTest=false: ordinary lifecycle transition (Running,
            // Failure, Stopped, Disconnected), as opposed to a
            // connection-test ping, so the Presentation layer can audit
            // them under their own action codes.
            await _mediator.Publish(new CollectorStatusChangedNotification(upsert.Status, false), cancellationToken);
        }

        // This block is independent of upsert.Changed, so timestamp-only heartbeats still refresh
        // the dataset status even when no UI event is sent.
        var status = request.Request;
        // A Bad status is forwarded only when the dataset still has a running plugin feed;
        // otherwise a Bad source leaves the dataset status untouched.
        if (new Selravo.Storage.Domain.Quality(status.Quality).Status != Selravo.Storage.Domain.Quality.QualityFlag.Bad
            || _registry.AnyRunningPluginFeeds(request.Dataset))
        {
            // TVQ is readonly struct; only Timestamp + Quality are
            // set here, leaving Value unset.
            var tvq = new Shared.TVQ
            {
                Timestamp = status.Timestamp,
                Quality   = status.Quality,
            };
            // Awaited after the UI publish, so a cancellation or a throwing notification handler
            // prevents the dataset status update.
            await _mediator.Send(new Datasets.UpdateDatasetStatusCommand(request.Dataset, tvq), cancellationToken);
        }

        // The handler has no failure path of its own; exceptions from the registry or mediator
        // propagate rather than becoming a failed Result.
        return Result.Success();
    }
}
