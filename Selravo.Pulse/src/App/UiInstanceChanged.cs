namespace Selravo.Pulse.App;

/// <summary>
/// Published when an instance's org/label changes.
/// Carries enough to apply the change to a row as it stands.
/// </summary>
public sealed record UiInstanceChanged(
    string InstanceId,
    string Label,
    int InstanceType,
    int Status,
    string OrganizationId,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool LocallyObserved);
