using System;
using System.ComponentModel;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// The connector's 3 SQL string literals (D-14.2-6), held as <c>internal static</c> so the
/// live seam test and dev console consume the exact strings the production code executes -
/// the source-of-truth contract the plan requires. Exactly one builder per query:
/// <c>BrowseTags</c>, then <c>GetHistory</c>/<c>GetLatest</c>, each executed by its matching
/// query-builder method in <see cref="AvevaHistorianInstance"/> - no shared base, no generic
/// query runner, no query builder (see that file's header for why).
/// </summary>
internal static class AvevaQueries
{
    /// <summary>
    /// The single bounded browse query: tag-name filter returned with its engineering-unit
    /// name. Unit metadata lives in SEPARATE tables to the <c>Tag</c> row itself, so this is
    /// a LEFT JOIN chain <c>Tag</c> -> <c>AnalogTag</c> -> <c>EngineeringUnit</c> (tags are
    /// analog-only - <c>vValue</c> comes from <c>AnalogTag</c>). Discrete/string tag shapes
    /// keep the spike-shaped <c>Name</c>/<c>Description</c>/<c>Unit</c> contract with
    /// <c>Unit</c> simply NULL - a builder requirement surfaced
    /// here.
    /// </summary>
    public static (string Sql, AvevaQueryParameter[] Parameters) BrowseTags(string tagFilter) => (
        """
        SELECT
            Tag.TagName AS Name,
            Tag.Description AS Description,
            EngineeringUnit.EUName AS Unit
        FROM Tag
        LEFT JOIN AnalogTag ON AnalogTag.TagName = Tag.TagName
        LEFT JOIN EngineeringUnit ON EngineeringUnit.EUKey = AnalogTag.EUKey
        WHERE Tag.TagName LIKE @tagFilter
        ORDER BY Tag.TagName
        """,
        [new AvevaQueryParameter("@tagFilter", tagFilter)]);

    /// <summary>
    /// The delta history read over the exclusive <c>(afterUtc, asOfUtc]</c> interval,
    /// pinned to the retrieval-mode/quality/version idiom. Hardware-proven against the live
    /// parameter-filter table-valued function only, so reached
    /// through the ordinary <c>FROM History WHERE ...</c> slicer form - never
    /// <c>History(...)</c> - and every bind value is passed as a parameter.
    /// </summary>
    public static (string Sql, AvevaQueryParameter[] Parameters) GetHistory(string tag, DateTime afterUtc, DateTime asOfUtc) => (
        """
        SELECT DateTime, TagName, vValue, QualityDetail
        FROM History
        WHERE TagName = @tag
          AND DateTime > @afterUtc AND DateTime <= @asOfUtc
          AND wwRetrievalMode = 'Delta'
          AND wwQualityRule  = 'Good'
          AND wwVersion      = 'Latest'
        ORDER BY DateTime
        """,
        [new AvevaQueryParameter("@tag", tag), new AvevaQueryParameter("@afterUtc", afterUtc),
            new AvevaQueryParameter("@asOfUtc", asOfUtc)]);

    /// <summary>
    /// The current-value read: the tag's most recent cached value from the <c>Live</c> table
    /// - one row per tag whose timestamp tracks the last ACTUAL change. Quality is read from
    /// <c>QualityDetail</c> rather than the slicer column, which - hardware-confirmed - can
    /// read plausible for a bad value.
    /// </summary>
    public static (string Sql, AvevaQueryParameter[] Parameters) GetLatest(string tag) => (
        """
        SELECT DateTime, TagName, vValue, QualityDetail
        FROM Live
        WHERE TagName = @tag
        """,
        [new AvevaQueryParameter("@tag", tag)]);
}
