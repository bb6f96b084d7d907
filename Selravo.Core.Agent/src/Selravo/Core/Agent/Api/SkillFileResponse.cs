namespace Selravo.Core.Agent.Api;

/// <summary>
/// One file kept in a skill's directory.
/// </summary>
public record SkillFileResponse(
    string Name,
    string MimeType,
    long SizeBytes,
    DateTime UploadedAt,
    bool IsExecutable
);
