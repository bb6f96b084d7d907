/*
 * Exposes draft-session operations as MediatR commands and one query. Each handler hands the work
 * straight to the injected IAtlasWriteOrchestrator and adds no logic of its own. Publish, refresh
 * and discard carry a branch and a CommitIdentity, while the status query carries only a raw
 * identity id string. No handler keeps any state beyond its orchestrator reference.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Drafts;

public sealed record PublishDraftSessionCommand(string Branch, CommitIdentity Author)
    : ICommand<DraftPublishResult>;

internal sealed class PublishDraftSessionCommandHandler
    : ICommandHandler<PublishDraftSessionCommand, DraftPublishResult>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public PublishDraftSessionCommandHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    /// <summary>
    /// The record declares Branch before Author, but the orchestrator takes the author first, so
    /// keep this argument order when editing.
    /// </summary>
    public Task<Result<DraftPublishResult>> Handle(PublishDraftSessionCommand request, CancellationToken ct)
        => _orchestrator.PublishDraftSessionAsync(request.Author, request.Branch, ct);
}

public sealed record RefreshDraftSessionCommand(string Branch, CommitIdentity Author)
    : ICommand<DraftRefreshResult>;

internal sealed class RefreshDraftSessionCommandHandler
    : ICommandHandler<RefreshDraftSessionCommand, DraftRefreshResult>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public RefreshDraftSessionCommandHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    /// <summary>
    /// This passes the whole CommitIdentity, while the discard handler passes only its Id.
    /// </summary>
    public Task<Result<DraftRefreshResult>> Handle(RefreshDraftSessionCommand request, CancellationToken ct)
        => _orchestrator.RefreshDraftSessionAsync(request.Author, request.Branch, ct);
}

public sealed record DiscardDraftSessionCommand(string Branch, CommitIdentity Author)
    : ICommand<bool>;

internal sealed class DiscardDraftSessionCommandHandler
    : ICommandHandler<DiscardDraftSessionCommand, bool>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public DiscardDraftSessionCommandHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public async Task<Result<bool>> Handle(DiscardDraftSessionCommand request, CancellationToken ct)
    {
        // Only Author.Id reaches the orchestrator, so no other identity field affects discarding.
        var discarded = await _orchestrator.DiscardDraftSessionAsync(request.Author.Id, request.Branch, ct);
        // The handler always returns success, and a false value travels as data inside the result
        // rather than as a failure.
        return Result.Success(discarded);
    }
}

/// <summary>
/// This carries a plain identity id string instead of a CommitIdentity, and the handler passes it
/// to the orchestrator ahead of the branch.
/// </summary>
public sealed record GetDraftSessionStatusQuery(string Branch, string IdentityId)
    : IQuery<DraftSessionStatus>;

internal sealed class GetDraftSessionStatusQueryHandler
    : IQueryHandler<GetDraftSessionStatusQuery, DraftSessionStatus>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetDraftSessionStatusQueryHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public Task<Result<DraftSessionStatus>> Handle(GetDraftSessionStatusQuery request, CancellationToken ct)
        => _orchestrator.DescribeDraftSessionAsync(request.IdentityId, request.Branch, ct);
}
