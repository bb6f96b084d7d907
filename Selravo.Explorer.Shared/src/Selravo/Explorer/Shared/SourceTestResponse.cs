using System.Collections.Generic;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Result of a source Test: an overall success flag, a one-line summary,
/// the elapsed time, zero or more per-setting / per-node errors, and
/// optional string diagnostics.
/// </summary>
[WireContract]
public sealed record SourceTestResponse(
    bool Success,
    string Summary,
    long ElapsedMs,
    IReadOnlyList<SourceTestError> Errors,
    IReadOnlyDictionary<string, string>? Diagnostics);
