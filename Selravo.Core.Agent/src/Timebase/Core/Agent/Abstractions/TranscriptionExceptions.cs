namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Thrown when the Whisper runtime or its model cannot be prepared. The dictation endpoint maps this to 503,
/// and serving continues without dictation — an availability outcome, never a reason to stop serving.
/// </summary>
public sealed class DictationUnavailableException : Exception
{
    /// <summary>Initializes the exception with why the runtime or model could not be prepared.</summary>
    public DictationUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown when a transcription is rejected because another is already in flight (429). Dictation runs one
/// engine at a time, so throughput is bounded by the host rather than by how fast clients can ask.
/// </summary>
public sealed class TranscriptionBusyException : Exception
{
    /// <summary>Initializes the exception with the busy-reject message.</summary>
    public TranscriptionBusyException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown when the upload exceeds the configured audio byte cap (413). Checked while streaming, so a client
/// cannot make the service buffer an unbounded body.
/// </summary>
public sealed class AudioTooLargeException : Exception
{
    /// <summary>Initializes the exception with the size-cap message.</summary>
    public AudioTooLargeException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown when the decoded audio exceeds the maximum duration (413). The duration is enforced on the DECODED
/// samples, not the encoded byte length: compressed audio does not scale linearly with time (a noise-heavy
/// clip at a high bitrate is far heavier than ten minutes of quiet speech), and the model converts at a fixed
/// rate regardless, so bytes would be a proxy that allowed too much in both directions.
/// </summary>
public sealed class AudioTooLongException : Exception
{
    /// <summary>Initializes the exception with the duration-cap message.</summary>
    public AudioTooLongException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown when the body is not usable audio at all (400) — empty, or a container libsndfile cannot read,
/// such as an AAC-muxed .mp4 or WebM. A distinct outcome from a media-type rejection, per ch09 §10: the client
/// is expected to fall back to another capture format or server-side MP3 encoding, and that path must not
/// look like a misconfigured request.
/// </summary>
public sealed class InvalidAudioException : Exception
{
    /// <summary>Initializes the exception with why the audio could not be decoded.</summary>
    public InvalidAudioException(string message)
        : base(message)
    {
    }
}
