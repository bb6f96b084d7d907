namespace Selravo.Atlas.Infrastructure.McpTools;

using System.Collections.Generic;
using System.Linq;

using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Branch-honest discovery of Domains. <see cref="IDomainResolver.GetAvailableDomains()"/>
/// answers from the checkout - correct only on the branch that is checked out.
/// </summary>
public sealed class BranchScopedDomainReader {
	private readonly IDomainResolver _domainResolver;
	private readonly IAtlasWriteOrchestrator _orchestrator;
	private readonly IContentSourceFactory _contentSourceFactory;
	private readonly AtlasPersistenceOptions _options;

	/// <param name="domainResolver">Discovery that answers from the working tree.</param>
	/// <param name="orchestrator">Used to resolve the branch tip to a commit SHA.</param>
	/// <param name="contentSourceFactory">Opens a content source pinned to that SHA.</param>
	/// <param name="options">Atlas persistence options, carrying the Domains root path.</param>
	public BranchScopedDomainReader(
		IDomainResolver domainResolver,
		IAtlasWriteOrchestrator orchestrator,
		IContentSourceFactory contentSourceFactory,
		AtlasPersistenceOptions options) {
		this._domainResolver = domainResolver;
		this._orchestrator = orchestrator;
		this._contentSourceFactory = contentSourceFactory;
		this._options = options;
	}

	/// <summary>
	/// The Domains committed at <paramref name="branch"/>'s tip. Falls back to the
	/// working tree when <paramref name="branch"/> is <see langword="null"/> or empty,
	/// so a caller with no branch opinion gets the pre-existing behaviour.
	/// </summary>
	/// <param name="branch">
	/// A local branch name. Resolved inside git rather than by checking the branch out,
	/// so this is safe on a repository whose checkout is someone's live work.
	/// </param>
	/// <param name="ct">Cancellation token, forwarded to <see cref="IAtlasWriteOrchestrator.ResolveReadShaAsync"/>.</param>
	public async Task<IReadOnlyList<DomainInfo>> GetDomainsAsync(string? branch, CancellationToken ct = default) {
		// A whitespace-only branch counts as no branch and falls back to the working tree as well.
		if (string.IsNullOrWhiteSpace(branch)) {
			return this._domainResolver.GetAvailableDomains().ToList();
		}

		// The Domains root falls back to the ontology path and then to the process's current
		// directory.
		var rootPath = this._options.DomainsRootPath ?? this._options.OntologyPath ?? Environment.CurrentDirectory;

		string? sha;
		try {
			// Only the branch tip is resolved to a commit. The working tree is never switched.
			sha = await this._orchestrator.ResolveReadShaAsync(branch, ct);
		}
		catch (GitException) {
			// Read-only and best effort: branch discovery's degradation on an
			// unreadable repository must match its prior behaviour.
			return this._domainResolver.GetAvailableDomains().ToList();
		}

		// A null SHA is treated as a repository that is not git, and it degrades the same way as
		// the unbranched call.
		if (sha is null) {
			// Not a git repository: branch discovery was never honest there, and
			// its degradation has always been the unpinned working tree.
			return this._domainResolver.GetAvailableDomains().ToList();
		}

		// The pinned source is disposed when the method returns, so the result is materialised
		// with ToList before that happens. Returning a lazy sequence would read from a disposed
		// source.
		using var content = this._contentSourceFactory.OpenAtSha(rootPath, sha);
		return this._domainResolver.GetAvailableDomains(content).ToList();
	}
}
