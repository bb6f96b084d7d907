/*
 * Checks and transcribes an uploaded WAV in a fixed order: availability, then a byte-capped read,
 * then the RIFF duration against the configured limit, and only then a wait for a concurrency
 * slot, so rejected uploads never occupy a slot. Unexpected engine failures are logged and
 * rethrown as DictationUnavailableException, while cancellation passes through unchanged. The slot
 * is released in a finally block.
 */
namespace Selravo.Core.Agent.Runtime;

using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;

/// <summary>
/// Opt-in native dictation: runs a recorded WAV through the local Whisper.net speech model and
/// returns the text. The model is loaded lazily and shared across requests; concurrency is bounded
/// to protect RAM/CPU, and uploads are capped and size-checked before any decoding.
/// </summary>
public sealed class WhisperTranscriptionService : ITranscriptionService, IAsyncDisposable
{
    private readonly AgentDictationOptions _options;
    private readonly IWhisperEngine _engine;
    private readonly SemaphoreSlim _concurrencyGate;
    private readonly ILogger _logger;

    /// <summary>
    /// Builds a WhisperNetEngine from the same options; the internal overload accepts any
    /// IWhisperEngine.
    /// </summary>
    public WhisperTranscriptionService(AgentDictationOptions options, ILogger<WhisperTranscriptionService> logger)
        : this(options, logger, new WhisperNetEngine(options, logger))
    {
    }

    internal WhisperTranscriptionService(AgentDictationOptions options, ILogger<WhisperTranscriptionService> logger, IWhisperEngine engine)
    {
        _options = options;
        _engine = engine;
        // A limit of zero or less still allows one transcription at a time.
        _concurrencyGate = new SemaphoreSlim(Math.Max(1, options.MaxConcurrentTranscriptions));
        _logger = logger;
    }

    /// <summary>
    /// With the default engine, reading IsLoaded triggers the lazy model load on first access.
    /// </summary>
    public bool IsAvailable => _options.Enabled && _engine.IsLoaded;

    public async Task<TranscriptionResult> TranscribeAsync(Stream audioStream, CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            throw new DictationUnavailableException("Dictation is disabled or the model is not available.");
        }

        // The whole body is buffered in memory before any parsing.
        byte[] bytes = await ReadWithCapAsync(audioStream, _options.MaxUploadBytes, ct);

        double durationSeconds = WavAudioInspector.GetDurationSeconds(bytes);

        var maxSeconds = _options.EffectiveMaxAudioDurationSeconds;
        if (durationSeconds > maxSeconds)
        {
            throw new AudioTooLongException($"Audio duration {durationSeconds:F1}s exceeds the {maxSeconds:F1}s cap.");
        }

        // WaitAsync returns false once QueueTimeoutSeconds pass without a free slot; cancellation
        // throws instead.
        if (!await _concurrencyGate.WaitAsync(TimeSpan.FromSeconds(_options.QueueTimeoutSeconds), ct))
        {
            throw new TranscriptionBusyException("Too many concurrent transcriptions; the request timed out waiting for a free slot.");
        }

        try
        {
            var sw = Stopwatch.StartNew();
            string text;
            try
            {
                // A DictationUnavailableException from the engine, such as an unloaded model,
                // passes through unwrapped.
                text = await _engine.TranscribeAsync(bytes, _options.ThreadCount, _options.BiasPrompt, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not DictationUnavailableException)
            {
                _logger.LogError(ex, "The dictation engine failed unexpectedly during transcription.");
                throw new DictationUnavailableException("Dictation is temporarily unavailable; the transcription engine failed.");
            }
            sw.Stop();

            // durationSeconds is the audio length from the WAV header; the elapsed milliseconds
            // cover only engine time, not the queue wait.
            return new TranscriptionResult(text.Trim(), durationSeconds, sw.Elapsed.TotalMilliseconds);
        }
        finally
        {
            _concurrencyGate.Release();
        }
    }

    /// <summary>Reads the whole request body, throwing if it exceeds <paramref name="maxBytes"/>.</summary>
    private static async Task<byte[]> ReadWithCapAsync(Stream stream, long maxBytes, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            // The check runs before the write, so the buffer never exceeds maxBytes, and a body of
            // exactly maxBytes is accepted.
            if (buffer.Length + read > maxBytes)
            {
                // Integer division rounds the message down: a maxBytes of 1,500,000 reports "1
                // MB".
                throw new AudioTooLargeException($"Audio upload exceeds the {maxBytes / (1024 * 1024)} MB limit.");
            }

            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }

        return buffer.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // The semaphore is disposed first, then the engine if it supports async disposal.
        _concurrencyGate.Dispose();
        if (_engine is IAsyncDisposable disposableEngine)
        {
            await disposableEngine.DisposeAsync();
        }
    }
}
