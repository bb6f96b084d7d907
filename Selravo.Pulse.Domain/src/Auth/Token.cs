/*
 * Records an issued token, identified by a random id and holding its kind, subject and client id.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Auth;

public class Token : AggregateRoot<string>
{
    public Types Type { get; init; }
    public string? Subject { get; init; }
    public string? ClientId { get; init; }

    /// <summary>
    /// The id is a GUID in "N" format: 32 hex digits with no hyphens. If no type is given, the
    /// token is a refresh token.
    /// </summary>
    public static Token Create( string Subject, string ClientId, Types Type = Types.Refresh ) => new()
    {
        Id = Guid.NewGuid().ToString( "N" ),
        Type = Type,
        Subject = Subject,
        ClientId = ClientId
    };

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// The members start at 1, so a `Type` that was never set holds 0, which matches no named
    /// member.
    /// </summary>
    public enum Types { Access = 1, Id = 2, Refresh = 3 }
}
