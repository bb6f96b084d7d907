using System;

namespace Selravo.Connect.SelriTra.Historian;

#nullable enable
/// <summary>One decoded Canary History Reader sample.</summary>
/// <param name="TimestampUtc">UTC time the value is valid (the record's <c>effectiveAt</c>).</param>
/// <param name="Value">
/// The unboxed value (<c>double</c> / <c>long</c> / <c>string</c> / <c>bool</c> / <c>DateTime</c>),
/// or <c>null</c> when the record's value is absent (e.g. a quality-only record). The concrete
/// type tracks the decoded Canary value variant.
/// </param>
/// <param name="DataType">
/// Atlas-facing data-type hint (e.g. <c>"Double"</c> / <c>"Int32"</c> / <c>"String"</c> /
/// <c>"Boolean"</c> / <c>"Single"</c> / <c>"Int64"</c> / <c>"Byte"</c>) — drives the Value
/// column's kind downstream. Null means no type is declared for this sample.
/// </param>
/// <param name="Quality">
/// Raw quality code, carried through as-is to the Quality column.
/// </param>
internal readonly record struct CanaryTvq(
    DateTime TimestampUtc,
    object? Value,
    string? DataType,
    uint Quality);
