using System.Text;

namespace Selravo.Core.Agent.Authoring;

/// <summary>
/// Reconciliation's view of the agent and skill directories, over the real file
/// system.
/// </summary>
internal sealed class FileSystemReconcileStorage : IReconcileStorage
{
    public void CreateNewFile(string path, string content)
    {
        // CreateNewFile throws when the path already exists, which keeps a rename from overwriting
        // another agent.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // UTF-8 without a byte-order mark, so the rewritten file begins with its frontmatter fence
        // as before.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        stream.Write(bytes);
    }

    public void DeleteFile(string path) => File.Delete(path);

    public void MoveDirectory(string from, string to) => Directory.Move(from, to);
}
