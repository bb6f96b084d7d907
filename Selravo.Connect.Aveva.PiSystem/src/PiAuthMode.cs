namespace Selravo.Connect.Aveva.PiSystem;

/// PI Web API authentication mode.
public enum PiAuthMode
{
    /// <summary>
    /// Sends a user name and password with each request.
    /// </summary>
    Basic,
    /// <summary>
    /// Sends a token as the credential.
    /// </summary>
    Bearer
}
