/*
 * Defines the authentication and client errors as shared `Error` values, each built from a code
 * with an "Error." prefix, a message and `ErrorType.Validation`. Errors with a fixed message are
 * created once as static readonly fields and reused. Errors whose message names a client id, grant
 * type, token type, challenge method or audience are built per call by factory methods.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Auth;

public static class AuthErrors
{
    public static readonly Error InvalidGrantType = new( "Error.InvalidGrantType", "Invalid grant type provided.", ErrorType.Validation );
    public static readonly Error InvalidClientId = new( "Error.InvalidClientId", "Invalid client Id provided.", ErrorType.Validation );
    public static readonly Error InvalidClientSecret = new( "Error.InvalidClientSecret", "Invalid client secret provided.", ErrorType.Validation );
    public static readonly Error InvalidUsernameOrPassword = new( "Error.InvalidUsernameOrPassword", "Invalid username or password.", ErrorType.Validation );
    /// <summary>
    /// A null method is reported as "plain". In PKCE, a request that omits code_challenge_method
    /// means plain.
    /// </summary>
    public static Error UnsupportedCodeChallengeMethod( string method )
        => new( "Error.UnsupportedCodeChallengeMethod", $"Unsupported code_challenge_method '{method ?? "plain"}'. Only S256 is supported.", ErrorType.Validation );
    public static readonly Error InvalidResponseType = new( "Error.InvalidResponseType", "Invalid response type.", ErrorType.Validation );
    public static readonly Error InvalidOrExpiredCode = new( "Error.InvalidOrExpiredCode", "Invalid or expired authorization code.", ErrorType.Validation );
    public static readonly Error NoRedirectUri = new( "Error.NoRedirectUri", "No redirect_uri provided.", ErrorType.Validation );
    /// <summary>
    /// Raised at the token step when the authorization request carried a challenge but no verifier
    /// came with the code. `MissingCodeChallenge` covers the earlier step, where the authorization
    /// request had no challenge at all.
    /// </summary>
    public static readonly Error MissingCodeVerifier = new( "Error.MissingCodeVerifier", "A code_verifier is required because the authorization request used PKCE.", ErrorType.Validation );
    public static readonly Error InvalidCodeVerifier = new( "Error.InvalidCodeVerifier", "The code_verifier does not match the code_challenge from the authorization request.", ErrorType.Validation );
    public static readonly Error MissingCodeChallenge = new( "Error.MissingCodeChallenge", "PKCE is required: the authorization request must supply a code_challenge (S256).", ErrorType.Validation );
    public static readonly Error NoKeyAvailable = new( "Error.NoKeyAvailable", "No signing key available.", ErrorType.Validation );

    /// <summary>
    /// The message tells the operator to rotate the secret, since this client has no credential it
    /// can authenticate with.
    /// </summary>
    public static Error ClientSecretNotConfigured( string clientId )
        => new( "Error.ClientSecretNotConfigured", $"Client '{clientId}' has no client secret configured, so it cannot authenticate. Rotate its secret to give it a usable credential.", ErrorType.Validation );
    /// <summary>
    /// The type is placed into the text as given. For example, "refresh" gives "Invalid or expired
    /// refresh token."
    /// </summary>
    public static Error InvalidOrExpiredToken( string type ) => new( "Error.InvalidOrExpiredToken", $"Invalid or expired {type} token.", ErrorType.Validation );
    /// <summary>
    /// Both values appear in the message. For example, ("app", "password") gives "Client 'app' does
    /// not support password grant type".
    /// </summary>
    public static Error MissingClientGrantType( string clientId, string grantType ) => new( "Error.MissingClientGrantType", $"Client '{clientId}' does not support {grantType} grant type", ErrorType.Validation );
    public static Error MissingClientRedirectUri( string clientId ) => new( "Error.MissingClientRedirectUri", $"Client '{clientId}' does not support the specified redirect Uri", ErrorType.Validation );
    public static Error ClientNotEnabled( string clientId ) => new( "Error.ClientNotEnabled", $"Client '{clientId}' is not enabled", ErrorType.Validation );

    /// <summary>Pulse's own audience — its identity with Portal. A client may never be granted it.</summary>
    public static Error ReservedAudience( string audience )
        => new( "Error.ReservedAudience", $"'{audience}' is reserved for Pulse's own identity with Portal and cannot be granted to a client. Remove it from the client's audiences.", ErrorType.Validation );
}
