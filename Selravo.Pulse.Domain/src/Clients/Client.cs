using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Clients;

public class Client : AggregateRoot<string>
{
    /// <summary>
    /// Create fills this with a GUID string. It is stored as given, with no hashing in this type.
    /// </summary>
    public required string ClientSecret { get; init; }
    public List<string> RedirectUris { get; set; } = [];
    public List<string> Audiences { get; set; } = [];
    public List<string> GrantTypes { get; set; } = [];
    public List<string> Scopes { get; set; } = [];
    /// <summary>
    /// The expiries are in seconds: 3600 is one hour and 604800 is seven days.
    /// </summary>
    public int TokenExpiry { get; set; } = 3600;       // seconds; 1 hour
    public int RefreshTokenExpiry { get; set; } = 604800;  // seconds; 1 week
    public bool Enabled { get; set; } = true;
    public DateTime? LastConnectedAt { get; set; }
    /// <summary>
    /// Defaults to UTC at construction unless set explicitly, for example when loading from
    /// storage.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Mints a client with the given id and a fresh random secret.
    /// </summary>
    public static Client Create( string clientId ) => new()
    {
        Id = clientId,
        ClientSecret = Guid.NewGuid().ToString(),
    };
}
