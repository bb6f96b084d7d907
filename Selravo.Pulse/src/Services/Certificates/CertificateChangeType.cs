namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Types of certificate changes that can occur.
/// </summary>
public enum CertificateChangeType
{
    /// <summary>
    /// Certificate was created for the first time.
    /// </summary>
    Created,
    
    /// <summary>
    /// Existing certificate was modified in place.
    /// </summary>
    Modified,
    
    /// <summary>
    /// Certificate file was deleted.
    /// </summary>
    Deleted,
    
    /// <summary>
    /// Certificate was replaced with a new file.
    /// </summary>
    Replaced
}
