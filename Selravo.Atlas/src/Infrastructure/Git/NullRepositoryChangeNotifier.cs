/*
 * A change notifier whose callbacks all do nothing, shared through Instance because the
 * constructor is private.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Git;

public sealed class NullRepositoryChangeNotifier : IRepositoryChangeNotifier
{
    public static readonly NullRepositoryChangeNotifier Instance = new();
    private NullRepositoryChangeNotifier() { }

    public void ContentChanged(RepositoryContentChange change) { }

    public void BranchRenamed(string oldName, string newName) { }

    public void BranchDeleted(string branch) { }
}
