namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Thrown by <see cref="IContentSource.ReadAsync"/> when the requested logical path is not present in
/// the source's snapshot. Replaces the implicit <see cref="FileNotFoundException"/> the previous
/// disk-only read path surfaced — loaders that need a specific shape can still catch and rethrow.
/// </summary>
public sealed class ContentNotFoundException : Exception
{
    public string LogicalPath { get; }

    /// <summary>
    /// The path is kept as a property so that callers can rethrow with it without having to parse
    /// the message.
    /// </summary>
    public ContentNotFoundException(string logicalPath) : base($"Content not found: {logicalPath}")
    {
        LogicalPath = logicalPath;
    }
}
