namespace Selravo.Core.Agent;

/// <summary>
/// Verification helpers that doc-parity tests delegate to, so the assertion path itself can be
/// regression-tested directly.
/// </summary>
public static class AgentGuardrailsSettingsDocAssertions
{
    /// <summary>
    /// Asserts the settings.config template text contains the canonical documentation
    /// snippet verbatim, re-indented to <paramref name="indentSpaces"/>.
    /// CRLF is normalized to LF on both sides before the ordinal containment check
    /// (no trimming, no placeholder substitution).
    /// </summary>
    public static void AssertContainsSnippetVerbatim(string settingsConfigText, int indentSpaces = AgentGuardrailsSettingsDoc.BaseIndent)
    {
        // Both sides are normalized because the template may have been saved with CRLF line
        // endings.
        string normalizedConfig = NormalizeLineEndings(settingsConfigText);
        string expected = NormalizeLineEndings(AgentGuardrailsSettingsDoc.SnippetIndentedBy(indentSpaces));
        // Ordinal comparison, so any change of case or spacing counts as drift.
        bool contained = normalizedConfig.Contains(expected, StringComparison.Ordinal);
        if (!contained)
        {
            // Thrown as an exception rather than through a test framework, so this helper does not
            // depend on one.
            throw new InvalidOperationException(
                "settings.config template does not contain the shared AgentGuardrailsSettingsDoc.Snippet verbatim -- it must embed the shared Agent:Guardrails settings-doc snippet unmodified, not a hand-written or drifted copy.");
        }
    }

    private static string NormalizeLineEndings(string text)
    {
        return text.Replace("\r\n", "\n");
    }
}
