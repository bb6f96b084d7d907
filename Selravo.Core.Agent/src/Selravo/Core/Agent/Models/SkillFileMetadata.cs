namespace Selravo.Core.Agent.Models;

/// <summary>
/// Metadata for a file within a skill's directory.
/// </summary>
public sealed class SkillFileMetadata
{
    /// <summary>
    /// Name of the file (e.g., "SKILL.md", "helper.py").
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// MIME type of the file (e.g., "text/markdown", "text/x-python").
    /// </summary>
    public required string MimeType { get; init; }

    /// <summary>
    /// Size of the file in bytes.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// Timestamp when the file was uploaded/created.
    /// </summary>
    public required DateTime UploadedAt { get; init; }

    /// <summary>
    /// Whether this file is executable (e.g., Python scripts).
    /// </summary>
    public required bool IsExecutable { get; init; }
}
