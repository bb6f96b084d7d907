namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// The outcome of transcribing one audio upload. Durations are measured by the service itself, so a client
/// can compare its own wall-clock time against engine-only time to see how much is transit latency versus
/// transcription cost.
/// </summary>
/// <param name="Transcript">The recognised text, exactly as Whisper returned it.</param>
/// <param name="AudioDurationSeconds">Length of the decoded audio, in seconds.</param>
/// <param name="ProcessingDurationMs">
/// Time spent transcribing, in milliseconds. Excludes decoding and resampling the upload, so it is
/// comparable across clients that submit different formats.
/// </param>
public sealed record TranscriptionResult(
    string Transcript,
    double AudioDurationSeconds,
    double ProcessingDurationMs);
