using System;
using System.Text.Json;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Dialect-aware usage token counters. Both wires
/// share the field layout: PromptTokens = prompt + cache_read +
/// cache_creation; OutputTokens = output.
///
/// Anthropic native reports usage in two events: input_tokens on
/// message_start, the final output_tokens on message_delta — both are
/// fed through the event-aware chunk hook. OpenAI-shaped
/// non-streaming responses carry one complete usage object. For OpenAI,
/// prompt_tokens is the all-inclusive total (it already contains cached
/// tokens), so cached tokens are subtracted back out of the prompt side
/// to keep PromptTokens = cache_read + cache_creation + prompt_new —
/// otherwise the count is double-counted.
/// </summary>
public sealed class GageUsageAccumulator
{
    private long? _inputTokens;
    private long? _outputTokens;
    private long? _cacheReadTokens;
    private long? _cacheCreationTokens;

    public GageUsageAccumulator(GageWire wire)
    {
        Wire = wire;
    }

    public GageWire Wire { get; }

    /// <summary>
    /// Cache fields alone do not count; a response must report input or output tokens.
    /// </summary>
    public bool HasAuthoritativeUsage => _inputTokens.HasValue || _outputTokens.HasValue;

    /// <summary>
    /// Lifted addition: stays null until input_tokens is seen, even if cache tokens arrived.
    /// </summary>
    public long? PromptTokensOrNull =>
        _inputTokens + (_cacheReadTokens ?? 0) + (_cacheCreationTokens ?? 0);

    public long? OutputTokensOrNull => _outputTokens;

    public long PromptTokens => PromptTokensOrNull ?? 0;

    public long InputTokens => _inputTokens ?? 0;

    public long OutputTokens => _outputTokens ?? 0;

    public long CacheReadTokens => _cacheReadTokens ?? 0;

    public long CacheCreationTokens => _cacheCreationTokens ?? 0;

    /// <summary>
    /// Feeds one chunk of an Anthropic native stream. Anthropic puts input_tokens on
    /// message_start and the FINAL output_tokens on message_delta — the event name
    /// matters, since body-scanning chunks cannot tell the input message_start's
    /// output_tokens: 1 apart from the real cumulative figure on message_delta.
    /// </summary>
    public void ObserveChunk(string eventName, string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        // Unnamed events, as in OpenAI-style streams, are scanned for a usage key; other named
        // events are ignored.
        var carriesUsage = eventName switch
        {
            "message_start" or "message_delta" => true,
            null or "" => data.Contains("\"usage\"", StringComparison.Ordinal),
            _ => false,
        };
        if (!carriesUsage)
        {
            return;
        }

        TryObserve(data);
    }

    /// <summary>Fallback for a non-streaming JSON body carrying a usage object.</summary>
    public void ObserveBody(string body)
    {
        if (string.IsNullOrEmpty(body) || !body.Contains("\"usage\"", StringComparison.Ordinal))
        {
            return;
        }

        TryObserve(body);
    }

    private void TryObserve(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // message_start nests usage in message; a top-level usage is applied afterwards and
            // overwrites any field both contain.
            if (Wire == GageWire.Anthropic
                && doc.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.Object
                && message.TryGetProperty("usage", out var messageUsage))
            {
                Apply(messageUsage);
            }

            if (doc.RootElement.TryGetProperty("usage", out var usage))
            {
                Apply(usage);
            }
        }
        catch (JsonException)
        {
            // Not JSON (or a partial chunk) — usage fields stay unset.
        }
    }

    private void Apply(JsonElement usage)
    {
        if (usage.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (Wire == GageWire.Anthropic)
        {
            // Anthropic native: disjoint fields. input_tokens are the new prompt
            // side; output_tokens the completion; cache_read/cache_creation map
            // onto the shared cache_* fields.
            if (TryReadLong(usage, "input_tokens", out var inputTokens))
            {
                // Later values replace earlier ones instead of adding to them, so message_delta's
                // cumulative output_tokens replaces message_start's 1.
                _inputTokens = inputTokens;
            }

            if (TryReadLong(usage, "output_tokens", out var outputTokens))
            {
                _outputTokens = outputTokens;
            }

            if (TryReadLong(usage, "cache_read_input_tokens", out var cacheReadTokens))
            {
                _cacheReadTokens = cacheReadTokens;
            }

            if (TryReadLong(usage, "cache_creation_input_tokens", out var cacheCreationTokens))
            {
                _cacheCreationTokens = cacheCreationTokens;
            }

            return;
        }

        if (TryReadLong(usage, "prompt_tokens", out var prompt))
        {
            // OpenAI prompt_tokens is all-inclusive; remove cached tokens so
            // PromptTokens = cache_read + cache_creation + prompt_new
            // — otherwise cached tokens are counted twice.
            if (usage.TryGetProperty("prompt_tokens_details", out var promptDetails)
                && promptDetails.ValueKind == JsonValueKind.Object
                && TryReadLong(promptDetails, "cached_tokens", out var cachedTokens))
            {
                // cache_read is set before the subtraction; without cached_tokens, any earlier
                // cache_read value is still subtracted.
                _cacheReadTokens = cachedTokens;
            }

            // Example: prompt_tokens 1000 with cached_tokens 800 gives input 200, so PromptTokens
            // is 1000 again. Clamped at 0 if cached exceeds prompt.
            _inputTokens = Math.Max(0, prompt - (_cacheReadTokens ?? 0));
        }

        if (TryReadLong(usage, "completion_tokens", out var completion))
        {
            _outputTokens = completion;
        }
    }

    private static bool TryReadLong(JsonElement obj, string name, out long value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value);
    }
}
