/*
 * Requests a new git branch named Name, starting from From, and yields a string result.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

public sealed record CreateGitBranchCommand(string Name, string From) : ICommand<string>;
