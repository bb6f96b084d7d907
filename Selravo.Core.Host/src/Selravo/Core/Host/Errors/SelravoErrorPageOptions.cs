namespace Selravo.Core.Host.Errors;

/// <summary>
/// How a host's error page presents itself.
/// </summary>
public sealed class SelravoErrorPageOptions
{
    /// <summary>The host's name as shown on the page ("Historian"); blank shows "Selravo".</summary>
    public string? HostName { get; set; }

    /// <summary>The page's icon.</summary>
    public string FaviconHref { get; set; } = "/favicon.ico";

    /// <summary>Whether the exception's type, message and stack trace are shown.</summary>
    public bool IncludeExceptionDetail { get; set; }
}
