namespace Selravo.Core.Licensing;

/// <summary>Verifies a license token's signature and that it was issued to this instance.</summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// Verifies <paramref name="jwt"/> for the instance <paramref name="instanceId"/> of
    /// <paramref name="component"/>.
    /// </summary>
    LicenseVerificationResult Verify(string jwt, string instanceId, string component);
}
