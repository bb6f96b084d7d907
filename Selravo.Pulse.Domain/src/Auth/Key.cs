/*
 * Represents an RSA signing key that stores only its base64 PKCS#8 private key. `Create` generates
 * a 2048-bit key and sets its id to a SHA-256 hash of the public modulus and exponent. `GetJwk`
 * rebuilds the key from `Private` and exports only its public half as a JSON Web Key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.IdentityModel.Tokens;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Auth;

public class Key : AggregateRoot<string>
{
    /// <summary>
    /// Holds the base64 of the PKCS#8 private key, as `Create` writes it. `GetJwk` throws a
    /// FormatException if this is not valid base64.
    /// </summary>
    public required string Private { get; init; }

    public JsonWebKey GetJwk()
    {
        using var rsa = RSA.Create( 2048 );
        var privKey = Convert.FromBase64String( Private );
        rsa.ImportPkcs8PrivateKey( privKey, out _ );
        var pub = RSA.Create();
        // Copies only the public modulus and exponent into a new key, so the returned JWK carries
        // no private parameters.
        pub.ImportRSAPublicKey( rsa.ExportRSAPublicKey(), out _ );
        return JsonWebKeyConverter.ConvertFromRSASecurityKey( new RsaSecurityKey( pub ) );
    }

    public static Key Create()
    {
        using var rsa = RSA.Create( 2048 );
        var priv = Convert.ToBase64String( rsa.ExportPkcs8PrivateKey() );
        // The kid depends only on the public key, so the same key always gets the same id.
        var kid = CreateKid( rsa );
        return new Key { Id = kid, Private = priv };
    }

    /// <summary>SHA-256 thumbprint of the RSA public key's JWK members, base64url without padding.</summary>
    private static string CreateKid( RSA rsa )
    {
        var p = rsa.ExportParameters( false );
        var json = JsonSerializer.Serialize( new
        {
            kty = "RSA",
            n = Base64UrlEncode( p.Modulus! ),
            e = Base64UrlEncode( p.Exponent! ),
        }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull } );
        using var sha = SHA256.Create();
        // SHA-256 gives 32 bytes, which encode to 43 base64url characters.
        return Base64UrlEncode( sha.ComputeHash( Encoding.UTF8.GetBytes( json ) ) );
    }

    /// <summary>
    /// Turns standard base64 into the URL-safe form. For example, "+/8=" becomes "-_8".
    /// </summary>
    private static string Base64UrlEncode( byte[] data ) =>
        Convert.ToBase64String( data ).TrimEnd( '=' ).Replace( '+', '-' ).Replace( '/', '_' );

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
