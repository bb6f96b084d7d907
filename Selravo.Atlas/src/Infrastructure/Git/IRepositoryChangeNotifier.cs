/*
 * Receives repository change notices: content changes arrive as one change object, and branch
 * renames and deletions arrive as branch names.
 */
using System.Collections.Concurrent;

namespace Selravo.Atlas.Infrastructure.Git;

public interface IRepositoryChangeNotifier
{
    void ContentChanged(RepositoryContentChange change);

    void BranchRenamed(string oldName, string newName);

    void BranchDeleted(string branch);
}
