/*
 * Produces a complete HTML error page by filling placeholders in a template that is read once from
 * this assembly's embedded resources. Render picks a heading and summary from the status, then
 * builds the optional detail paragraph, the label/value rows and the optional exception block.
 * Plain values are escaped as they go in, and the three block builders escape their own contents,
 * so Render inserts their markup as it is.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Selravo.Core.Host.Errors;

/// <summary>
/// Builds the full HTML document for a Selravo error page, from a template embedded
/// in this assembly so the page needs no file deployed alongside the host.
///
/// Every value is escaped once, here, which is what keeps a stack trace from
/// executing as markup.
/// </summary>
public static class SelravoErrorPageRenderer
{
    /// <summary>
    /// Manifest resource name; it must match the name the build gives the embedded template, or
    /// LoadTemplate throws.
    /// </summary>
    private const string TemplateResource = "Selravo.Core.Host.Errors.error-page.html";

    /// <summary>
    /// Used only in LoadTemplate's error message, to name the project item that embeds the
    /// template.
    /// </summary>
    private const string TemplateName = "Errors\\error-page.html";

    /// <summary>
    /// Loaded once, when the class is first initialised; if the resource is missing, that first use
    /// fails and so does every later one.
    /// </summary>
    private static readonly string Template = LoadTemplate();

    public static string Render(SelravoErrorInfo info, SelravoErrorPageOptions options)
    {
        // Whitespace-only host names fall back too, so the title and labels never read "Selravo
        // ".
        var host     = string.IsNullOrWhiteSpace(options.HostName) ? "Selravo" : options.HostName;
        var (heading, summary) = Describe(info.Status, host);

        return Template
            .Replace("[Title]",          Escape($"{info.Status} · {heading} · Selravo {host}"))
            .Replace("[FaviconHref]",    Escape(options.FaviconHref))
            .Replace("[HostName]",       Escape(host))
            .Replace("[Heading]",        Escape(heading))
            .Replace("[Message]",        Escape(summary))
            .Replace("[DetailBlock]",    RenderDetail(info.Detail))
            .Replace("[HomeLabel]",      Escape("Back to " + host))
            .Replace("[DetailRows]",     RenderRows(info, host))
            .Replace("[ExceptionBlock]", RenderException(info.Exception, options.IncludeExceptionDetail));
    }

    /// <summary>
    /// Only 401, 403 and 404 get their own text; any status from 500 to 599 shares one text, and
    /// all others, such as 400 or 302, fall to the generic case.
    /// </summary>
    private static (string Heading, string Summary) Describe(int status, string host) => status switch
    {
        401 => ("You are not signed in",
                $"Selravo {host} could not establish a session for you. If you have just been signed out, "
                + "sign in again; if this keeps happening, the details below tell whoever administers this "
                + "host what went wrong."),
        403 => ("You do not have access to this",
                $"Your account is signed in to Selravo {host} but is not permitted to open this page. "
                + "Ask whoever administers this host to grant you access, and send them the details below."),
        404 => ("That page does not exist",
                $"Selravo {host} has nothing at this address. The link you followed may be out of date."),
        >= 500 and < 600
             => ("Something went wrong on this host",
                $"The request failed inside Selravo {host}, before the user interface could load, so "
                + "there is nothing here to retry. Send the details below to whoever administers this "
                + "host. They identify the exact failure."),
        _ => ("This request could not be completed",
              $"Selravo {host} rejected the request. The details below say why."),
    };

    /// <summary>
    /// An empty or whitespace-only detail adds no paragraph at all.
    /// </summary>
    private static string RenderDetail(string detail)
        => string.IsNullOrWhiteSpace(detail) ? string.Empty
            : "      <p class=\"detail-said\">" + Escape(detail) + "</p>\n";

    private static string RenderRows(SelravoErrorInfo info, string host)
    {
        // The status row appends the reason phrase and trims, so 404 reads "404 Not Found", while
        // an undefined code such as 599 has an empty phrase and reads just "599".
        var rows = new List<(string Label, string Value)>
        {
            ("Status",       $"{info.Status} {ReasonPhrase(info.Status)}".TrimEnd()),
            ("Host",         "Selravo " + host),
            ("Request",      info.Method + " " + info.Path),
            ("Trace id",     info.TraceId),
        };
        rows.Add(("Time (UTC)", info.TimestampUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
        rows.Add(("Release",      info.Release));
        rows.Add(("Build",        info.Build));
        rows.Add(("Problem type", info.ProblemType));
        // The response body is flattened to one line so that it fits a single row.
        rows.Add(("Response",     CollapseWhitespace(info.ResponseBody)));

        var builder = new StringBuilder();
        foreach (var row in rows)
        {
            // Rows with a null, empty or whitespace value are left out, so absent fields add no
            // empty lines.
            if (string.IsNullOrWhiteSpace(row.Value)) continue;
            builder.Append("        <div class=\"row\"><span class=\"k\">")
                   .Append(Escape(row.Label))
                   .Append("</span><span class=\"v\">")
                   .Append(Escape(row.Value))
                   .Append("</span></div>\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// The stack trace is shown only when an exception exists and the options allow it.
    /// </summary>
    private static string RenderException(Exception? exception, bool include)
        => exception is null || !include ? string.Empty
            : "        <div class=\"stack\">" + Escape(exception.ToString()) + "</div>\n";

    /// <summary>
    /// A null separator splits on any whitespace character, so "a\n   b" becomes "a b"; blank input
    /// returns null, and RenderRows drops that row.
    /// </summary>
    private static string? CollapseWhitespace(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Codes that HttpStatusCode does not define get an empty phrase rather than a bare number.
    /// </summary>
    private static string ReasonPhrase(int status)
        => Enum.IsDefined(typeof(HttpStatusCode), status)
            ? SpaceCamelCase(((HttpStatusCode)status).ToString())
            : string.Empty;

    /// <summary>
    /// Puts a space before every uppercase letter except the first, so "InternalServerError"
    /// becomes "Internal Server Error".
    /// </summary>
    private static string SpaceCamelCase(string value)
    {
        var builder = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            if (char.IsUpper(c) && builder.Length > 0) builder.Append(' ');
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Attribute-safe as well as text-safe, since favicon only reaches an href today but this
    /// is the page's single escaping boundary.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;")
        .Replace("'", "&#39;");

    private static string LoadTemplate()
    {
        var assembly = typeof(SelravoErrorPageRenderer).Assembly;
        // GetManifestResourceStream returns null when no resource has that name, so the throw
        // names both the resource and the project item that embeds it.
        using var stream = assembly.GetManifestResourceStream(TemplateResource)
            ?? throw new InvalidOperationException(
                $"The embedded error page template '{TemplateResource}' is missing from {assembly.GetName().Name}. " +
                $"Selravo.Core.Host.csproj must keep its <EmbeddedResource Include=\"{TemplateName}\" />.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
