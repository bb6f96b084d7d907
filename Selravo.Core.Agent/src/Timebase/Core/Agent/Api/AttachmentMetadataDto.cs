namespace Selravo.Core.Agent.Api;

/// <summary>
/// Metadata for a single file attachment.
/// </summary>
public record AttachmentMetadataDto(
    string Name,
    string MimeType,
    long SizeBytes);
