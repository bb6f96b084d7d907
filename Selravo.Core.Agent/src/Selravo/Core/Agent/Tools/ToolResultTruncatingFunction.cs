using Microsoft.Extensions.AI;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// An <see cref="AIFunction"/> decorator on the tool result: if the value a tool returned exceeds a
/// character budget it is cut to that budget with a line the model can act on. It wraps
/// <b>every</b> tool alike (built-in, external MCP and agent-authored), because every result is
/// measured the same way - the model does not care which assembly produced it.
/// What fits is returned unchanged, and arguments, errors and quota behaviour all pass through.
///
/// Explainer 38.1: before this, ToolSelectionAgentFactory.ExposePerTurn wrapped only the per-turn
/// retrieval tools and every Configure<Name>Tools / SelectionExpansion tool reached the model
/// unbounded - a logs query or a whole file section could occupy the entire context window.
/// MB-AGENT-09-04 added the same guard for external MCP servers only, whose failures raised before
/// the result was counted.
/// </summary>
public sealed class ToolResultTruncatingFunction : DelegatingAIFunction
{
    private readonly int _maxChars;

    private ToolResultTruncatingFunction(AIFunction inner, int maxChars)
        : base(inner)
    {
        _maxChars = maxChars;
    }

    /// <summary>Wraps <paramref name="inner"/> unless no budget is configured.</summary>
    public static AIFunction Wrap(AIFunction inner, int? maxChars)
        => maxChars is > 0 ? new ToolResultTruncatingFunction(inner, maxChars.Value) : inner;

    /// <summary>Wraps every tool of a provider's output; non-function tools pass through.</summary>
    public static List<AITool> WrapAll(IEnumerable<AITool> tools, int? maxChars)
        => tools.Select(t => t is AIFunction f ? Wrap(f, maxChars) : t).ToList();

    /// <inheritdoc />
    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken)
        => Truncate(await InnerFunction.InvokeAsync(arguments, cancellationToken).ConfigureAwait(false), _maxChars);

    /// <summary>
    /// Measures a tool result and - when too large - replaces it with a prefix and a
    /// truncation notice naming that the stream stopped at that point. Serialization mirrors what
    /// the chat client would produce for the tool-content message (AIJsonUtilities defaults):
    /// strings go out as-is, anything else - including a nested <see cref="JsonElement"/> - as JSON.
    /// </summary>
    public static object? Truncate(object? result, int maxChars)
    {
        // A budget below 1 disables the guard rather than cutting everything.
        if (result is null || maxChars < 1)
        {
            return result;
        }

        string text;
        switch (result)
        {
            case string s:
                // A fitting string comes back as the same instance.
                if (s.Length <= maxChars)
                {
                    return s;
                }

                text = s;
                break;

            case JsonElement { ValueKind: JsonValueKind.String } el:
                // Measured by the decoded text, not the escaped JSON. A cut result is a plain
                // string, not a JsonElement.
                string raw = el.GetString() ?? string.Empty;
                if (raw.Length <= maxChars)
                {
                    return el;
                }

                text = raw;
                break;

            case JsonElement el:
                if (!ExceedsWhenSerialized(el, maxChars))
                {
                    return el;
                }

                text = el.GetRawText();
                break;

            default:
                try
                {
                    // The byte count used here can overstate the length but never understate it,
                    // so the character check at the end decides.
                    if (!ExceedsWhenSerialized(result, maxChars))
                    {
                        return result;
                    }

                    text = JsonSerializer.Serialize(result, result.GetType(), AIJsonUtilities.DefaultOptions);
                }
                catch (NotSupportedException)
                {
                    // A result that cannot be serialized has no measurable length, so it is
                    // left unchanged and the guard cannot break a tool.
                    return result;
                }

                break;
        }

        // The final test is in UTF-16 characters, so a value the byte count flagged may still fit
        // and then comes back unchanged. Whenever a result is cut, it becomes a string, whatever
        // the tool returned.
        return text.Length <= maxChars ? result : Cut(text, maxChars);
    }

    private static string Cut(string text, int maxChars)
    {
        // Already-shaped tool rows (ExpandSelection rows) end with a '[..different instance]'
        // navigation footer; putting the cut marker after it would let the model read that footer
        // as the end of the whole result and stop looking.
        string? footer = null;
        // Only a trimmed last line of 3 to 300 characters, starting with '[' and ending with ']',
        // counts as a footer. Single-line text never has one.
        int footerStart = text.LastIndexOf('\n');
        if (footerStart >= 0)
        {
            string candidate = text[(footerStart + 1)..].Trim();
            if (candidate.Length is > 2 and <= 300 && candidate[0] == '[' && candidate[^1] == ']')
            {
                footer = candidate;
            }
        }

        // Cut at the last line boundary in the second half of the budget, so a row never ends
        // mid-field; fall back to a hard cut for long single-line text (a file section the agent
        // asked for in one piece).
        int cut = text.LastIndexOf('\n', maxChars - 1);
        // LastIndexOf searches back from index maxChars - 1. With a budget of 1,000, a newline at
        // 700 cuts there and drops the newline; a newline at 300, or none (-1), falls back to a
        // hard cut at 1,000.
        if (cut < maxChars / 2)
        {
            cut = maxChars;
            // never split a surrogate pair
            if (char.IsHighSurrogate(text[cut - 1]))
            {
                // cut - 1 is always in range, because cut equals maxChars, which is at least 1,
                // and the text is longer. With a budget of 1 and a leading high surrogate, nothing
                // is shown.
                cut--;
            }
        }

        // The budget bounds only the shown part. The marker and footer come on top, so the
        // returned string is longer than maxChars.
        string shown = text[..cut].TrimEnd();
        // Invariant grouping, for example "12,345".
        string shownCount = shown.Length.ToString("N0", CultureInfo.InvariantCulture);
        string totalCount = text.Length.ToString("N0", CultureInfo.InvariantCulture);

        string marker =
            $"\n\n[tool result truncated: showing the first {shownCount} of {totalCount} characters. " +
            "The rest was NOT returned. Narrow the request (LIMIT, filters, aggregates, a smaller " +
            "range or file section) and call again rather than assuming what the cut-off part contained.]";

        return footer is null ? shown + marker : shown + marker + "\n" + footer;
    }

    /// <summary>
    /// Whether the serialized value is longer than the budget. Writing stops the moment the count
    /// passes it, so just-over results - the common shape - measure at a fraction of the cost.
    /// </summary>
    private static bool ExceedsWhenSerialized(object value, int maxChars)
    {
        // The budget is in characters while the stream counts UTF-8 bytes. For the same JSON text
        // the bytes are never fewer than the UTF-16 characters, so "fits" is exact and "exceeds"
        // may overstate.
        using var stream = new CountingStream(maxChars);

        try
        {
            using var writer = new Utf8JsonWriter(stream);
            JsonSerializer.Serialize(writer, value, value.GetType(), AIJsonUtilities.DefaultOptions);
            writer.Flush();
        }
        catch (BudgetExceededException)
        {
            // CountingStream throws this whenever the written count passes the budget, and it is
            // read here as too large. Only this exception is caught; any other, such as
            // NotSupportedException, goes to the caller.
            return true;
        }

        return stream.Written > maxChars;
    }

    /// <summary>Thrown by <see cref="CountingStream"/> to abandon serialization the moment the budget is passed.</summary>
    private sealed class BudgetExceededException() : Exception();

    /// <summary>A discarding stream that only counts bytes, aborting once a budget is passed.</summary>
    private sealed class CountingStream(long budget) : Stream
    {
        private long _remaining = budget;

        public long Written { get; private set; }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => Written;

        public override long Position
        {
            get => Written;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) => Count(count);

        public override void Write(ReadOnlySpan<byte> buffer) => Count(buffer.Length);

        public override void WriteByte(byte value) => Count(1);

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        private void Count(int bytes)
        {
            // The count includes the write that crossed the budget, and the throw follows that
            // write immediately.
            Written += bytes;
            if (Written > _remaining)
            {
                throw new BudgetExceededException();
            }
        }
    }
}
