using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Atlas.Application.Git;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Lets Gage learn OR change the branch in scope in the current conversation,
/// as the operator picked it, from the numbered list ListBranches showed.
///
/// A page's branch always wins: UseBranch will not change a branch the
/// operator has on a page open, and ListBranches does not ask for one while
/// a page's branch is in scope.
/// </summary>
public class BranchToolProvider : IToolProvider
{
	/// <summary>
	/// The tool names come from the method names, so renaming ListBranches or UseBranch also
	/// renames the tools the model calls and that the instructions below refer to.
	/// </summary>
	public const string ListBranchesToolName = nameof(ListBranches);
	public const string UseBranchToolName = nameof(UseBranch);

	/// <summary>
	/// The component named in the log when a branch is picked.
	/// </summary>
	private const string Component = "Gage";

	/// <summary>
	/// This is the way round when no pick can be listed or kept: an error, or a conversation
	/// without a session.
	/// </summary>
	private const string PickOnAPage = "Ask the operator to select a branch on a Domain, Library, Catalog, Agents or Skills page instead.";

	private readonly IAgentBranchCatalog _catalog;
	private readonly AgentBranchChoices _choices;
	private readonly AgentBranchResolver _resolver;
	private readonly IAgentExecutionContext _context;
	private readonly ILogger<BranchToolProvider> _logger;

	public BranchToolProvider(
		IAgentBranchCatalog catalog,
		AgentBranchChoices choices,
		AgentBranchResolver resolver,
		IAgentExecutionContext context,
		ILogger<BranchToolProvider> logger)
	{
		_catalog = catalog;
		_choices = choices;
		_resolver = resolver;
		_context = context;
		_logger = logger;
	}

	public string Name => nameof(BranchToolProvider);

	public IEnumerable<AITool> GetTools()
	{
		yield return AIFunctionFactory.Create(
			ListBranches,
			ListBranchesToolName);
		yield return AIFunctionFactory.Create(
			UseBranch,
			UseBranchToolName);
	}

	[Description("Show the repository's branches as a numbered list for the operator to pick from by number, when no branch is in scope.")]
	private async Task<string> ListBranches(CancellationToken cancellationToken = default)
	{
		IReadOnlyList<GitBranchInfo> branches;
		try
		{
			// Cancellation propagates. Any other failure becomes a tool reply, so the model can
			// explain it rather than the call failing.
			branches = await _catalog.ListAsync(cancellationToken);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// A branch list that cannot be read is reported as such instead of
			// as an empty list.
			return $"ERROR: the branch list could not be read ({ex.Message}). {PickOnAPage}";
		}

		if (branches.Count == 0)
		{
			return "This repository has no branches yet, so there is nothing to choose. Tell the operator.";
		}

		var sessionId = _context.SessionId;
		var names = branches.Select(b => b.Name).ToList();
		// Without a session, nothing is recorded. UseBranch then refuses every number, because no
		// shown list exists for it to resolve against.
		if (!string.IsNullOrEmpty(sessionId))
		{
			// What the operator is shown is what UseBranch resolves against, so
			// numbering and reply cannot drift apart.
			_choices.Shown(sessionId, names);
		}

		// A branch on a focused page wins over everything, so it is what is in
		// scope when nothing else is — and then nothing here asks for one.
		var pageBranch = string.IsNullOrWhiteSpace(_context.Branch) ? null : _context.Branch;
		// The resolver is consulted only when no page branch is set. With a page branch,
		// resolution stays null, and neither the gone-choice line nor the prompt to pick is
		// emitted.
		var resolution = pageBranch is null
			? await _resolver.ResolveAsync(sessionId, cancellationToken)
			: null;

		var lines = new List<string>();
		var gone = resolution?.GoneChoice;
		if (gone is not null)
		{
			lines.Add($"The branch picked earlier in this conversation, '{gone}', no longer exists.");
		}

		lines.Add("Branches in this repository:");
		// Numbering starts at 1 and follows the catalog's order. A reply of 3 maps to the third
		// name recorded by Shown above.
		lines.AddRange(branches.Select((b, i) => $"{i + 1}. {b.Name}{(b.IsDefault ? " (default)" : string.Empty)}"));
		lines.Add(string.Empty);
		lines.Add("In scope now: " + (pageBranch is not null
			? pageBranch + ", from the page the operator has focused. A page's branch always wins: to work on another, the operator switches that page or focuses one without a branch."
			: resolution?.Source switch
			{
				AgentBranchSource.Chosen => resolution.Branch + ", picked earlier in this conversation.",
				AgentBranchSource.OnlyBranch => resolution.Branch + ", the only branch, so it is used without asking.",
				_ => "none.",
			}));

		// No pick is asked for when a page branch or the sole branch is already in scope. A
		// remembered earlier pick still gets the list and the request to pick.
		if (pageBranch is null && resolution?.Source != AgentBranchSource.OnlyBranch)
		{
			lines.Add(
				"Show the operator this list exactly as numbered and wait for them to reply with a number. " +
				"Do not answer it yourself. If you are carrying out a delegated task, stop here and report that " +
				"the operator must pick a branch. When they reply, call UseBranch with the number they gave, " +
				"then carry on with what they asked.");
		}

		return string.Join('\n', lines);
	}

	[Description("Work on the branch the operator picked, by the NUMBER they replied with from the list ListBranches showed in this conversation.")]
	private async Task<string> UseBranch(
		[Description("The number the operator replied with")] int number,
		CancellationToken cancellationToken = default)
	{
		// Zero and negative numbers are rejected before any catalog read. Numbers above the list
		// length are caught later by ShownAt.
		if (number < 1)
		{
			return "ERROR: the operator's reply must be a number from the list ListBranches showed. Ask them again.";
		}

		// The branch list is read afresh before a pick is kept, and a read that
		// cannot be made is reported rather than taken for an empty repository.
		_catalog.Invalidate();
		IReadOnlyList<GitBranchInfo> branches;
		try
		{
			branches = await _catalog.ListAsync(cancellationToken);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return $"ERROR: the branch list could not be read ({ex.Message}), so the pick could not be checked. Try again shortly.";
		}

		// A branch on a focused page wins, so a pick that disagrees with it is
		// refused outright rather than slipped in beside the page's.
		if (!string.IsNullOrWhiteSpace(_context.Branch))
		{
			return $"ERROR: the operator has a page focused that is on branch '{_context.Branch}', and a page's branch always wins, so nothing was changed. " +
				   "Ask them to switch that page to the branch they want, or to focus a page without a branch, and then ask again.";
		}

		var sessionId = _context.SessionId;
		if (string.IsNullOrEmpty(sessionId))
		{
			return $"ERROR: this conversation has no session, so a pick cannot be kept. {PickOnAPage}";
		}

		if (!_choices.HasShownList(sessionId))
		{
			return $"ERROR: no numbered list has been shown in this conversation yet. Call ListBranches, show the list to the operator, and wait for their reply.";
		}

		// The number resolves against the list last shown in this session, not against the fresh
		// read. The fresh read is used only to confirm the name still exists.
		var name = _choices.ShownAt(sessionId, number);
		if (name is null)
		{
			return $"ERROR: {number} is not a number on the list shown. Ask the operator again, by number.";
		}

		// The match is ordinal, so a branch that differs from the listed one only in case counts
		// as gone.
		if (!branches.Any(b => string.Equals(b.Name, name, StringComparison.Ordinal)))
		{
			// It was listed a moment ago; it has gone since. Hand back the fresh
			// list rather than keep a name nothing resolves.
			return $"ERROR: branch '{name}' (number {number}) no longer exists. Call ListBranches again and ask the operator.";
		}

		// The pick is stored by name, not by number, so a later ListBranches that renumbers the
		// list does not change what is in scope.
		_choices.Set(sessionId, name);
		_logger.LogInformation(
			"{Component} is working on branch '{Branch}' for conversation {SessionId}, as the operator picked by number.",
			Component, name, sessionId);

		return $"Branch '{name}' (number {number}) is now in scope for this conversation. Carry on with what the operator asked.";
	}
}
