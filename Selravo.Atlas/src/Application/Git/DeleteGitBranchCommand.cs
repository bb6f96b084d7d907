/*
 * Requests deletion of the named git branch, optionally forced, and returns no value.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

public sealed record DeleteGitBranchCommand(string BranchName, bool Force) : ICommand;
