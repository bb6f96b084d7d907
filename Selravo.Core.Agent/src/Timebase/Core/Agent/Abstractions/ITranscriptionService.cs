namespace Selravo.Core.Agent.Abstractions;

/// <summary>Turns uploaded audio into text for dictation.</summary>
public interface ITranscriptionService
{
    /// <summary>Whether dictation can be served.</summary>
    bool IsAvailable { get; }

    /// <summary>Transcribes the audio in <paramref name="audioStream"/>.</summary>
    Task<TranscriptionResult> TranscribeAsync(Stream audioStream, CancellationToken ct = default);
}
