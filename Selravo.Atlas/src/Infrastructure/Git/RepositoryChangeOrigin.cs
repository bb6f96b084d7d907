namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Ambient origin of the current repository mutation, as named by the client in the
/// <see cref="HeaderName"/> request header. The value flows with the async execution
/// context. Absent or malformed header values yield null.
/// </summary>
public static class RepositoryChangeOrigin
{
    public const string HeaderName = "Atlas-Origin-Tab";

    /// <summary>
    /// Longer header values are rejected outright, not truncated.
    /// </summary>
    internal const int MaxLength = 64;

    /// <summary>
    /// AsyncLocal lets the value follow awaits and stay apart between concurrent requests.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentTab = new();

    public static string? Current => CurrentTab.Value;

    /// <summary>
    /// Invalid input sets the current value to null rather than keeping the outer one; disposing
    /// restores the outer value.
    /// </summary>
    public static IDisposable Begin(string? tab)
    {
        var previous = CurrentTab.Value;
        CurrentTab.Value = Normalize(tab);
        return new Scope(previous);
    }

    internal static string? Normalize(string? tab)
    {
        if (string.IsNullOrEmpty(tab) || tab.Length > MaxLength)
        {
            return null;
        }

        foreach (var c in tab)
        {
            // Only ASCII letters, digits and '-' are allowed, e.g. "tab-3" passes and "tab_3"
            // gives null.
            if (!char.IsAsciiLetterOrDigit(c) && c != '-')
            {
                return null;
            }
        }

        return tab;
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => CurrentTab.Value = previous;
    }
}
