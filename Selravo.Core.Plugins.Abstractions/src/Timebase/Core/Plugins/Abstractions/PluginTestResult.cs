using System;
using System.Collections.Generic;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// What testing a candidate configuration found out.
///
/// <para><b>This is the whole reason the interface exists at that level.</b>
/// A structured answer — do *these values* work — is pointless unless it says
/// *why* not. "Invalid credentials" lets the admin fix it; "failed" just sends
/// them off to read logs. When a plugin names the setting that is wrong, the
/// result carries exactly that, and the page can highlight the field rather
/// than dump a blob.</para>
///
/// <para>Some of the detail is deliberately free-form: a unit probes the
/// firmware and reports what it found, and the *editor* shows those values.
/// Keys here are display labels, never addresses.</para>
/// </summary>
public sealed record PluginTestResult(
    bool Success,
    string Summary,
    TimeSpan Elapsed,
    IReadOnlyList<PluginTestError> Errors,
    IReadOnlyDictionary<string, string>? Diagnostics = null)
{
    /// <summary>
    /// A pass carries an empty error list rather than null, so callers can iterate Errors without a
    /// null check whatever the outcome.
    /// </summary>
    public static PluginTestResult Passed(string summary, TimeSpan elapsed,
        IReadOnlyDictionary<string, string>? diagnostics = null)
        => new(true, summary, elapsed, Array.Empty<PluginTestError>(), diagnostics);

    /// <summary>
    /// The caller owns the error list; an empty list still yields Success false, so the summary
    /// alone must explain the failure in that case.
    /// </summary>
    public static PluginTestResult Failed(string summary, TimeSpan elapsed, IReadOnlyList<PluginTestError> errors, IReadOnlyDictionary<string, string>? diagnostics = null)
        => new(false, summary, elapsed, errors, diagnostics);

    /// <summary>
    /// The common case: one thing wrong. Keeps a plugin's <c>TestAsync</c> one
    /// readable line instead of an allocated list.
    /// </summary>
    public static PluginTestResult Failed(string summary, TimeSpan elapsed,
        string criterion, string detail, string? field = null)
        => new(false, summary, elapsed,
            new[] { new PluginTestError(criterion, detail, field) });

    /// <summary>
    /// <c>TestAsync</c>'s ceiling passed — nothing has answered.
    ///
    /// <para>One definition, so an unresponsive endpoint reads identically
    /// whatever the plugin is.</para>
    /// </summary>
    public static PluginTestResult TimedOut(TimeSpan ceiling, TimeSpan elapsed) => Failed(
        $"Test timed out after {ceiling.TotalSeconds:0} seconds.", elapsed,
        "Timeout", $"No answer within {ceiling.TotalSeconds:0} seconds.");

    /// <summary>
    /// The candidate settings themselves would not bind. Rare — the editor
    /// validates as it goes — but a test helper can still hand a plugin thing it
    /// cannot read, and the result must say that rather than crash. Names no
    /// field: the plugin knows which setting it meant.
    /// </summary>
    public static PluginTestResult WillNotBind(TimeSpan elapsed, string detail)
        => Failed("Candidate settings will not bind.", elapsed, "Settings", detail);
}
