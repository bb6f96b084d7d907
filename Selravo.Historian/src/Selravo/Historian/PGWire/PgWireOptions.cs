using System.Security.Cryptography;
using System.Text;

namespace Selravo.Historian.PGWire;

/// <summary>
/// The "PGWire" settings section: the listener switch, its port and the one login it accepts.
/// </summary>
public sealed class PgWireOptions
{
    public bool Enabled { get; set; }

    public int Port { get; set; } = 5432;

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Both a username and a password are set; without them the listener does not start.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

    /// <summary>
    /// True when the given login matches the configured one; the password is compared in constant time.
    /// </summary>
    public bool Authenticates(string username, string password) =>
        HasCredentials
        && string.Equals(username, Username, StringComparison.Ordinal)
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(Password!));
}
