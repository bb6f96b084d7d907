using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// One per-setting, per-node error from a source Test -
/// the unit a source reports when its connectivity check fails.
/// </summary>
[WireContract]
public sealed record SourceTestError(
    string Setting,
    string? Node,
    string Message);
