namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// One reason a candidate configuration does not work — or <see cref="Field"/>
/// is set and it names a setting that is wrong.
///
/// <para>Carrying the field is the point of this type.
/// <see cref="PluginValidationError"/> already names a setting path ("Port",
/// "Stations[0].Limits"), and a test failure against the <i>same</i> setting
/// should refer to it identically: the editor can then decorate one field and
/// have a single tooltip explain it, whether the problem was found before or
/// during the test. Two error shapes for the same mistake would mean two
/// renderings.</para>
///
/// <para>So the shape deliberately mirrors it: <see cref="Criterion"/> is the
/// whole of the validity test that failed — "Timeout", "QuerySyntax",
/// "InvalidPasswordRefused" — so a page can translate a criterion into words and
/// a runbook link without parsing prose. <see cref="Detail"/> is the
/// plugin-specific truth.</para>
/// </summary>
public sealed record PluginTestError(
    string Criterion,
    string Detail,
    string? Field = null);
