using System;

namespace Selravo.Connect.SelriTra.Historian;

#nullable enable
/// <summary>One Canary tag's metadata, projected into Atlas's catalog column conventions.</summary>
/// <param name="FullName">
/// The tag's full browse path within its Views instance (e.g. <c>"line1.boiler1"</c> for a
/// tag directly under a folder, or <c>"line1.boiler1.temperature"</c> for a tag inside a nested
/// group). Written to the catalog's <c>name</c> column.
/// </param>
/// <param name="Description">Optional human-readable description from the Canary metadata.</param>
/// <param name="Unit">Optional unit-of-measure string (e.g. "degC", "psi").</param>
/// <param name="DataType">
/// Optional Atlas data-type hint (e.g. "Int32", "Single", "Double", "String", "Boolean").
/// Null means no type is declared.
/// </param>
internal readonly record struct CanaryTag(
    string FullName,
    string? Description,
    string? Unit,
    string? DataType);
