/*
 * Immutable row linking a logical model Id to a RealModelId; IsDefault defaults to false.
 */
namespace Selravo.Pulse.App;

public sealed record GageLogicalModelInputRow(
    string Id,
    string DisplayName,
    string RealModelId,
    bool FallbackEnabled,
    bool Enabled,
    bool IsDefault = false);
