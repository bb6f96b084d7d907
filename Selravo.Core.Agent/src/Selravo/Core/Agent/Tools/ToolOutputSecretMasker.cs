using System.Text.RegularExpressions;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// Masks secret-valued settings in text the model is about to see (OD-AGENT-AG15-10). Two writings
/// only, both conservative - a value reads back as *** and the rest of the text survives:
/// - connection strings: a secret <b>keyword</b> (Password, Pwd, Secret, ...) followed by '=', with
///   the value running up to the first ';' or a quote. Several spellings are listed because Npgsql
///   uses Pwd and SqlClient Password.
/// - JSON settings: the same keyword, double-quoted, followed by ':' and a string value.
/// Everything else passes through untouched, including the shape of the string, so the model can
/// still explain a failure.
/// </summary>
public static partial class ToolOutputSecretMasker
{
    public const string Redacted = "***";

    private const string SecretKeys =
        @"Password|Pwd|Secret|ClientSecret|AccessToken|RefreshToken|Token|ApiKey|Api_Key|SharedAccessKey|IdentityToken|ServerKeyToken|Authorization";

    public static string Mask(string? text)
    {
        // Null and empty input both come back as an empty string, never null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Group 1 keeps the keyword's own casing while the spacing around '=' is dropped, so "Pwd
        // = abc;x" becomes "Pwd=***;x".
        text = ConnectionStringSecretPattern().Replace(text, m => m.Groups[1].Value + "=" + Redacted);
        text = JsonSecretPattern().Replace(
            text,
            m => $"\"{m.Groups[1].Value}\": \"{Redacted}\"");

        return text;
    }

    /// <summary>
    /// \b blocks a match inside a longer word: "RefreshToken" matches as a whole, and its trailing
    /// "Token" never matches alone.
    /// </summary>
    [GeneratedRegex(@"\b(" + SecretKeys + @")\s*=\s*[^;""]*", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionStringSecretPattern();

    /// <summary>
    /// Only string values are masked. A number or null after a secret key is left as is.
    /// </summary>
    [GeneratedRegex(@"""(" + SecretKeys + @")""\s*:\s*""[^""]*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonSecretPattern();
}
