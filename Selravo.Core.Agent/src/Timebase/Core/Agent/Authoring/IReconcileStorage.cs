
namespace Selravo.Core.Agent.Authoring;

/// <summary>
/// Raw filesystem operations the reconciliation loop performs. Kept separate from
/// <see cref="IMarkdownDefinitionStore"/> so the store's public surface stays narrow — the atomicity
/// helpers need to reach underneath the store's per-file lock, because reconcile bundles several raw
/// moves under ONE lock acquisition rather than taking the per-file lock once per step.
///
/// Paths are absolute. None of these methods lock anything — the caller holds the store's per-file
/// write lock around the whole bundle.
/// <para>Internal: a test-only seam reached by visibility; never part of the shipped agent library's surface.</para>
/// </summary>
internal interface IReconcileStorage
{
    /// <summary>Creates a new file at <paramref name="path"/> with <paramref name="content"/> (step 2's sidecar).</summary>
    void CreateNewFile(string path, string content);

    /// <summary>Deletes the file at <paramref name="path"/> if present (step 2's undo leg on later-step failure).</summary>
    void DeleteFile(string path);

    /// <summary>Moves a directory from <paramref name="from"/> to <paramref name="to"/>, creating the destination's parents.</summary>
    void MoveDirectory(string from, string to);
}
