namespace Selravo.Core.Licensing;

/// <summary>
/// Holds the running <see cref="LicenseState"/> and persists every change to it.
/// </summary>
public interface ILicenseStateStore
{
    /// <summary>The state as of now.</summary>
    LicenseState Current { get; }

    /// <summary>Applies <paramref name="mutate"/> to the state and persists the result.</summary>
    void Update(Action<LicenseState> mutate);
}
