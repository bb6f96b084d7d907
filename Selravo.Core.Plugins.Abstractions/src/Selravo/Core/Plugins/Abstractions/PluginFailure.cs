using System;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Turns exceptions into one line for operator display; the full text belongs in the log.
/// </summary>
public static class PluginFailure
{
    // Long enough to keep the real exception type and message, short enough to put one line on a card.
    private const int MaxLength = 300;

    // The exception, reduced to one line that may be shown to the operator: what it was, what it said,
    // and, where that is not already the same thing, what the real fault underneath it was.
    public static string Describe(Exception? ex)
    {
        if (ex is null)
        {
            return "Failed for an unknown reason.";
        }

        var text = ex.GetType().Name + ": " + Clean(ex.Message);

        // The innermost fault is the one an operator can act on, so it is shown too, unless the outer
        // message already says it.
        var root = ex;
        while (root.InnerException is { } inner)
        {
            root = inner;
        }

        if (!ReferenceEquals(root, ex))
        {
            var cause = Clean(root.Message);

            // An empty innermost message adds nothing, and the case-insensitive check skips a
            // cause the outer text already repeats.
            if (cause.Length > 0 && !text.Contains(cause, StringComparison.OrdinalIgnoreCase))
            {
                text = $"{text} ({root.GetType().Name}: {cause})";
            }
        }

        // Truncated text keeps MaxLength characters in all: 299 of the text plus the ellipsis, so
        // a 400-character line comes back as 300.
        return text.Length > MaxLength ? text[..(MaxLength - 1)] + "…" : text;
    }

    // A message may span several lines. Fold them onto one and cap it: the card has one line, and the
    // log still has all of it.
    public static string Clean(string? message) =>
        string.IsNullOrWhiteSpace(message)
            ? string.Empty
            : Cap(string.Join(' ', message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));

    /// <summary>
    /// Applied per message, so the joined line in Describe can still exceed MaxLength until the
    /// final cap.
    /// </summary>
    private static string Cap(string text) =>
        text.Length > MaxLength ? text[..(MaxLength - 1)] + "…" : text;
}
