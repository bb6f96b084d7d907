namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Inference only — everything else the transcription service needs (decoding the upload, deciding it is too
/// long, surfacing a busy reject) is not the engine's concern, and keeping it out means the service can be
/// exercised against a recording double with no model file present. The double is THE seam: per ch05 §T29,
/// direct native-Whisper instantiation out of this type is an arch violation.
/// </summary>
internal interface IWhisperEngine
{
    /// <summary>Whether a model is loaded — distinct from merely possessing one on disk.</summary>
    bool IsLoaded { get; }

    /// <summary>Transcribes one decoded audio clip. Serialised by the caller's single-flight policy.</summary>
    Task<string> TranscribeAsync(byte[] wavBytes, int threads, string prompt, CancellationToken ct);
}
