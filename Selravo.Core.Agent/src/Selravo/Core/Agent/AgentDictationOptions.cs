namespace Selravo.Core.Agent;

/// <summary>
/// Host-validated configuration for local Atlas dictation transcription. Sourced from
/// <c>Agent:Dictation</c>. The transcription engine runs entirely on-machine
/// (a local Whisper model file), so the one dependency that can go wrong at runtime is
/// the model file being absent.
/// </summary>
public sealed class AgentDictationOptions
{
    /// <summary>
    /// Configuration key of the section these options bind from; Validate also prefixes every error
    /// message with it.
    /// </summary>
    public const string SectionName = "Agent:Dictation";

    /// <summary>
    /// Whether the dictation endpoints are exposed. Defaults to <c>true</c>. Operators who want
    /// to disable dictation entirely (e.g., a deployment that does not ship the model file) can set
    /// <c>Agent:Dictation:Enabled=false</c>.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Path to the local Whisper ggml model file. A relative path is resolved against the application base directory.</summary>
    public string? ModelPath { get; set; } = DefaultModelPath;

    /// <summary>
    /// A relative default, so it resolves under the application base directory through
    /// ResolvedModelPath.
    /// </summary>
    public const string DefaultModelPath = "models/ggml-small.en-q5_1.bin";

    /// <summary>
    /// <see cref="ModelPath"/> as an absolute path: a rooted path is returned as is, a relative one is
    /// combined with the application base directory, and a blank one yields <c>null</c>.
    /// </summary>
    public string? ResolvedModelPath
    {
        get
        {
            // A blank path yields null rather than the bare base directory, so callers can tell
            // that no model is configured.
            if (string.IsNullOrWhiteSpace(ModelPath))
                return null;
            return Path.IsPathRooted(ModelPath)
                ? ModelPath
                : Path.Combine(AppContext.BaseDirectory, ModelPath);
        }
    }

    /// <summary>Threads given to the Whisper transcriber. Default is <c>min(8, ProcessorCount)</c>.</summary>
    public int ThreadCount { get; set; } = DefaultThreadCount;

    /// <summary>
    /// Capped at 8 threads; on a 4-core machine the default is 4, on a 16-core machine it is 8.
    /// </summary>
    public static int DefaultThreadCount => Math.Min(8, Environment.ProcessorCount);

    /// <summary>
    /// Maximum decoded audio duration accepted in a request body, in seconds.
    /// </summary>
    public double MaxAudioDurationSeconds { get; set; } = 120d;

    /// <summary>
    /// Extra seconds beyond <see cref="MaxAudioDurationSeconds"/> allowed before a recording
    /// counts as too long.
    /// </summary>
    public double MaxAudioDurationSlackSeconds { get; set; } = 10d;

    /// <summary>Absolute ceiling on total request-body bytes.</summary>
    public long MaxUploadBytes { get; set; } = 25L * 1024 * 1024; // 26 214 400

    /// <summary>
    /// Domain-vocabulary bias prompt for transcription: proper nouns, library names, and
    /// jargon the model would otherwise mis-hear. Empty disables biasing.
    /// </summary>
    public string? BiasPrompt { get; set; } = DefaultBiasPrompt;

    /// <summary>
    /// Passed to the transcriber as a vocabulary hint; setting it empty turns biasing off.
    /// </summary>
    public const string DefaultBiasPrompt =
        "Selravo, Atlas, ConfigServer, ontology, instance map, domain, library, RDF, URN, archetype, relationship, data type, property, world, branch, commit.";

    /// <summary>
    /// Maximum simultaneous Whisper transcriptions the host allows; excess concurrency
    /// waits up to <see cref="QueueTimeoutSeconds"/> for a slot. Default is <c>2</c>.
    /// </summary>
    public int MaxConcurrentTranscriptions { get; set; } = 2;

    /// <summary>Queue-wait timeout, in seconds, when all transcription slots are busy.</summary>
    public double QueueTimeoutSeconds { get; set; } = 30d;

    /// <summary>Rejects structurally impossible transcription settings before a route reads them.</summary>
    public void Validate()
    {
        // A thread count of zero or less cannot start the transcriber, so it is rejected at boot
        // instead of at the first request.
        if (ThreadCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(ThreadCount), ThreadCount,
                $"{SectionName}:ThreadCount must be a positive integer.");
        // NaN would make every duration comparison false, so it is rejected together with infinity
        // and non-positive values.
        if (double.IsNaN(MaxAudioDurationSeconds) || double.IsInfinity(MaxAudioDurationSeconds) || MaxAudioDurationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxAudioDurationSeconds), MaxAudioDurationSeconds,
                $"{SectionName}:MaxAudioDurationSeconds must be a finite positive value.");
        // Zero slack is allowed and makes the limit exact; only a negative slack would shrink the
        // effective limit below MaxAudioDurationSeconds.
        if (double.IsNaN(MaxAudioDurationSlackSeconds) || double.IsInfinity(MaxAudioDurationSlackSeconds) || MaxAudioDurationSlackSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(MaxAudioDurationSlackSeconds), MaxAudioDurationSlackSeconds,
                $"{SectionName}:MaxAudioDurationSlackSeconds must be a finite non-negative value.");
        // A zero or negative cap would reject every upload.
        if (MaxUploadBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxUploadBytes), MaxUploadBytes,
                $"{SectionName}:MaxUploadBytes must be a positive number of bytes.");
        // With zero slots every request would wait out the whole queue timeout and then fail.
        if (MaxConcurrentTranscriptions <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxConcurrentTranscriptions), MaxConcurrentTranscriptions,
                $"{SectionName}:MaxConcurrentTranscriptions must be a positive integer.");
        // Zero is allowed and means a busy host rejects the request at once instead of queueing
        // it.
        if (double.IsNaN(QueueTimeoutSeconds) || double.IsInfinity(QueueTimeoutSeconds) || QueueTimeoutSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(QueueTimeoutSeconds), QueueTimeoutSeconds,
                $"{SectionName}:QueueTimeoutSeconds must be a finite non-negative value.");
    }

    /// <summary>
    /// Effective maximum decoded-audio duration: <see cref="MaxAudioDurationSeconds"/>
    /// plus <see cref="MaxAudioDurationSlackSeconds"/>.
    /// </summary>
    public double EffectiveMaxAudioDurationSeconds => MaxAudioDurationSeconds + MaxAudioDurationSlackSeconds;
}
