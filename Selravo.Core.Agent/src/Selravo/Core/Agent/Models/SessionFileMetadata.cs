namespace Selravo.Core.Agent.Models;

/// <summary>
/// Metadata about a file uploaded to a session.
/// </summary>
public sealed class SessionFileMetadata
{
    /// <summary>Display file name.</summary>
    public required string Name { get; init; }

    /// <summary>MIME type (e.g., "image/png", "application/pdf").</summary>
    public required string MimeType { get; init; }

    /// <summary>File size in bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Upload timestamp.</summary>
    public required DateTime UploadedAt { get; init; }
}
