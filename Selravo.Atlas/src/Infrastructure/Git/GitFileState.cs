namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// State of a file in the working tree relative to the last commit.
/// </summary>
public enum GitFileState
{
    /// <summary>
    /// Explicit values keep numbering stable if members are reordered.
    /// </summary>
    Modified = 0,
    Added = 1,
    Deleted = 2,
    Renamed = 3,
    Untracked = 4,
}
