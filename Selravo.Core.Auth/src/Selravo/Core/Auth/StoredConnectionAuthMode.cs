namespace Selravo.Core.Auth;

using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reads a stored <see cref="ConnectionAuthMode"/> the same way everywhere: by its name (<c>Off</c>,
/// <c>Host</c>, <c>Custom</c>) or its display label (<c>None</c>, <c>This host</c>, <c>Custom client</c>),
/// ignoring case. A value that names none of them reads as a mode outside the three, which the
/// <see cref="ConnectionAuthResolver"/> turns into a fault the user can fix.
/// </summary>
public static class StoredConnectionAuthMode
{
    /// <summary>What an admin client is shown in place of a stored client secret: nothing, which saves back as keep.</summary>
    public const string ConfiguredSentinel = "";

    /// <summary>The value an unreadable mode reads as: outside the named modes.</summary>
    private const ConnectionAuthMode Unreadable = (ConnectionAuthMode)(-1);

    private static readonly Dictionary<string, ConnectionAuthMode> Names = BuildNames();

    private static Dictionary<string, ConnectionAuthMode> BuildNames()
    {
        var names = new Dictionary<string, ConnectionAuthMode>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in typeof(ConnectionAuthMode).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var mode = (ConnectionAuthMode)field.GetValue(null)!;
            names[field.Name] = mode;
            if (field.GetCustomAttribute<DisplayAttribute>()?.Name is { Length: > 0 } label)
                names[label] = mode;
        }

        return names;
    }

    /// <summary>
    /// The mode <paramref name="text"/> names. An absent or blank value is <see cref="ConnectionAuthMode.Off"/>;
    /// anything else that names no mode is a value outside the named modes.
    /// </summary>
    public static ConnectionAuthMode Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return ConnectionAuthMode.Off;

        return Names.TryGetValue(text.Trim(), out var mode) ? mode : Unreadable;
    }

    /// <summary>Whether <paramref name="text"/> reads as one of the named modes.</summary>
    public static bool TryParse(string? text, out ConnectionAuthMode mode)
    {
        mode = Parse(text);
        return Enum.IsDefined(mode);
    }

    /// <summary>The mode as an API shows it: <c>null</c> when it is none of the named modes.</summary>
    public static ConnectionAuthMode? Shown(ConnectionAuthMode mode) => Enum.IsDefined(mode) ? mode : null;

    /// <summary>
    /// <see cref="Parse"/>, logging the value that names no mode as an error.
    /// </summary>
    /// <param name="value">The stored value.</param>
    /// <param name="source">The file it was read from, for the message.</param>
    /// <param name="propagationLabel">The path of the Auth block in that file, for the message.</param>
    /// <param name="logger">Where the error goes.</param>
    /// <param name="fileRead">Reads the value as the file spells it, when the caller can.</param>
    public static ConnectionAuthMode Read(
        string? value,
        string source,
        string propagationLabel,
        ILogger? logger,
        Func<string?>? fileRead = null)
        => Read(value, source, propagationLabel, error => logger?.LogError("{Error}", error), fileRead);

    /// <summary>
    /// <see cref="Parse"/>, handing the value that names no mode to <paramref name="report"/>.
    /// </summary>
    /// <param name="value">The stored value.</param>
    /// <param name="source">The file it was read from, for the message.</param>
    /// <param name="propagationLabel">The path of the Auth block in that file, for the message.</param>
    /// <param name="report">Takes the error.</param>
    /// <param name="fileRead">Reads the value as the file spells it, when the caller can.</param>
    public static ConnectionAuthMode Read(
        string? value,
        string source,
        string propagationLabel,
        Action<string> report,
        Func<string?>? fileRead = null)
    {
        ArgumentNullException.ThrowIfNull(report);

        var mode = Parse(value);
        if (Enum.IsDefined(mode))
            return mode;

        var spelled = fileRead?.Invoke();
        report($"{source}: the connection Auth block at {propagationLabel} has Mode \"{spelled ?? value}\", which is not " +
               "None, This host or Custom client, so this connection is not signed in until it is fixed. To fix it, " +
               $"edit {propagationLabel} in {source} and set Mode to \"Off\", \"Host\" or \"Custom\".");
        return mode;
    }
}
