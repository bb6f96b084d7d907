namespace Selravo.Core.Agent.Models;

/// <summary>
/// Represents a file upload from a client. Caller owns stream lifecycle.
/// </summary>
/// <param name="FileName">Display filename (case-sensitive match required; flat directory only).</param>
/// <param name="Content">Raw file bytes as a stream. Caller owns disposal — orchestrator does NOT dispose.</param>
/// <param name="ContentType">MIME type if explicit; orchestrator's extension-based fallback runs if null.</param>
public sealed record SkillFileUpload(
    string FileName,
    Stream Content,
    string? ContentType);
