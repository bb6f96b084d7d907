namespace Selravo.Core.Agent.Runtime;

using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Whisper.net;

/// <summary>
/// <see cref="IWhisperEngine"/> that runs transcription in-process with the Whisper.net native runtime.
/// Construction is lazy and failure-tolerant: a missing model file or a runtime that cannot be initialized
/// logs the problem and leaves the engine unloaded rather than throwing, so an opt-in capability can
/// never take the host process down.
/// </summary>
internal sealed class WhisperNetEngine : IWhisperEngine, IAsyncDisposable
{
    private readonly Lazy<WhisperFactory?> _factory;

    public WhisperNetEngine(AgentDictationOptions options, ILogger logger)
    {
        // ExecutionAndPublication runs LoadFactory at most once, even on concurrent first access.
        // A null result is cached too, so a failed load is never retried.
        _factory = new Lazy<WhisperFactory?>(() => LoadFactory(options, logger), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The first read of this property triggers the model load.
    /// </summary>
    public bool IsLoaded => _factory.Value is not null;

    public async Task<string> TranscribeAsync(byte[] wavBytes, int threads, string? prompt, CancellationToken ct)
    {
        // A cached null from a disabled or failed load turns into DictationUnavailableException
        // here.
        WhisperFactory factory = _factory.Value ?? throw new DictationUnavailableException("The dictation model is not loaded.");

        var builder = factory.CreateBuilder()
            .WithLanguage("en")
            .WithThreads(threads);

        if (!string.IsNullOrWhiteSpace(prompt))
        {
            builder = builder.WithPrompt(prompt);
        }

        await using var processor = builder.Build();

        var text = new StringBuilder();
        using var stream = new MemoryStream(wavBytes);
        await foreach (SegmentData segment in processor.ProcessAsync(stream, ct))
        {
            // The tiny model often emits its own non-speech annotations — [no audio], [BLANK_AUDIO],
            // [Music], [APPLAUSE], (silence), etc. Filter whole non-speech segments out so these stage
            // directions never reach the client or get treated as an intent.
            if (!IsNonSpeechAnnotation(segment.Text))
            {
                text.Append(segment.Text);
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// True when a segment is entirely a model-generated non-speech annotation (e.g. <c>[no audio]</c>,
    /// <c>[BLANK_AUDIO]</c>, <c>[Music]</c>, <c>[APPLAUSE]</c>, <c>(silence)</c>, or several concatenated).
    /// Real spoken text is never a single run of such annotations, so dropping matching segments is safe.
    /// </summary>
    internal static bool IsNonSpeechAnnotation(string? segmentText) =>
        !string.IsNullOrWhiteSpace(segmentText) && NonSpeechAnnotationRegex.IsMatch(segmentText);

    /// <summary>
    /// Matches one or more [..] or (..) groups separated only by whitespace. "[Music] hello" does
    /// not match and is kept.
    /// </summary>
    private static readonly Regex NonSpeechAnnotationRegex = new(
        @"^\s*(?:(?:\[[^\]]*\]|\([^)]*\))\s*)+$",
        RegexOptions.Compiled);

    private static WhisperFactory? LoadFactory(AgentDictationOptions options, ILogger logger)
    {
        if (!options.Enabled)
        {
            return null;
        }

        var resolvedPath = options.ResolvedModelPath;
        if (resolvedPath is null || !File.Exists(resolvedPath))
        {
        // If ResolvedModelPath is null, the raw ModelPath is logged so the warning still shows
        // what was configured.
        logger.LogWarning("Dictation model not found at '{ModelPath}'; the dictation capability is unavailable.", resolvedPath ?? options.ModelPath);
            return null;
        }

        WhisperFactory? factory = null;
        try
        {
            factory = WhisperFactory.FromPath(resolvedPath);
            // Building a throwaway processor makes native runtime init failures surface here,
            // inside the catch, instead of on the first request.
            using var probe = factory.CreateBuilder().WithLanguage("en").Build();
            return factory;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load the dictation model from '{ModelPath}'.", resolvedPath);
            // A factory that was created but failed the probe is released before null is returned.
            factory?.Dispose();
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Checking IsValueCreated avoids loading the model only to dispose it.
        if (_factory.IsValueCreated)
        {
            _factory.Value?.Dispose();
        }

        await Task.CompletedTask;
    }
}
