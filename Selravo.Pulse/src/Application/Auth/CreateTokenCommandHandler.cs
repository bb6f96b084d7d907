/*
 * Issues signed tokens for the client_credentials, authorization_code and refresh_token grants
 * once the client and its secret check out. Handle finds the client, compares the secret, then
 * branches on the grant type, and each successful branch ends in GenerateToken. GenerateToken
 * signs an RS256 access token with the first stored key. For the two user grants it also builds an
 * id token and, when allowed, a new refresh token. Authorization codes and refresh tokens are
 * removed from their stores when redeemed, and each failure result and each issued response is
 * counted through the optional usage tracker.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Metrics;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Shared.Auth;
namespace Selravo.Pulse.Application.Auth;
/// <summary>
/// The usage tracker is optional, and metric calls are skipped when it is null; the logger is only
/// passed on to the connection stamp.
/// </summary>
internal sealed class CreateTokenCommandHandler(IPulse pulse, ILogger<CreateTokenCommandHandler>? logger = null,
    IUsageTracker? usage = null)
    : ICommandHandler<CreateTokenCommand, TokenResponseDto>
{
private readonly IPulse _pulse = pulse;
private readonly ILogger<CreateTokenCommandHandler>? _logger = logger;
private readonly IUsageTracker? _usage = usage;
/// <summary>
/// Claim type under which each access token carries the issuing client's id.
/// </summary>
public const string ClientIdClaim = "client_id";
/// <summary>
/// Records a failure metric tagged with the given reason, and does nothing when no tracker was
/// supplied.
/// </summary>
private void Count(string reason) =>
    _usage?.Increment(Selravo.Pulse.Services.Metrics.PulseUsageMetrics.FailedBecause(reason));
public async Task<Result<TokenResponseDto>> Handle(CreateTokenCommand request, CancellationToken cancellationToken)
{
    // Loads every client and matches the id in memory with default string equality, which is
    // case-sensitive; an unknown id fails before any secret is read.
    var clients = await _pulse.Clients.GetAllAsync();
    var client = clients.FirstOrDefault(c => c.Id == request.ClientId);
    if (client is null)
    {
        Count("UnknownClient");
        return Result.Failure<TokenResponseDto>(Error.EntityNotFound("Client", request.ClientId));
    }

    // A client with no stored secret is rejected outright, so an empty stored secret never reaches
    // the comparison below, which returns false on any length mismatch.
    if (string.IsNullOrEmpty(client.ClientSecret))
    {
        Count("SecretNotConfigured");
        return Result.Failure<TokenResponseDto>(AuthErrors.ClientSecretNotConfigured(client.Id));
    }

    // Constant-time compare: a straight == short-circuits at the first
    // mismatching byte, leaking how many leading bytes of a guess match.
    if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(client.ClientSecret),
            Encoding.UTF8.GetBytes(request.ClientSecret ?? string.Empty)))
    {
        Count("BadSecret");
        return Result.Failure<TokenResponseDto>(AuthErrors.InvalidClientSecret);
    }

    // For client_credentials the subject is the client itself, so sub and client_id carry the same
    // id, and GenerateToken adds no id token or refresh token for this grant.
    if (request.GrantType == "client_credentials")
    {
        var Token = await GenerateToken(client, request.GrantType, request.Issuer, client.Id);
        // Only stamp the connection time once a token has been minted — a
        // failed GenerateToken (no signing key) means the client did NOT
        // actually connect.
        if (Token.IsSuccess)
        {
            await ClientConnectionStamp.RecordAsync(_pulse.Clients, client, DateTime.UtcNow, _logger);
        }
        return Token;
    }

    if (request.GrantType == "authorization_code")
    {
        if (!_pulse.Codes.TryGetValue<PulseEndpoints.CodeInfo>((request.Code ?? "").AsSpan(), out var codeInfo))
        {
            Count("InvalidCode");
            return Result.Failure<TokenResponseDto>(AuthErrors.InvalidOrExpiredCode);
        }

        var UserName = codeInfo.UserName;
        // Removal happens right after a successful lookup and before the username and PKCE checks,
        // so a code that then fails those checks is still used up and cannot be retried.
        _pulse.Codes.Remove(request.Code?.ToString() ?? "");
        if (string.IsNullOrWhiteSpace(UserName))
        {
            Count("InvalidCode");
            return Result.Failure<TokenResponseDto>(AuthErrors.InvalidOrExpiredCode);
        }

        // PKCE (RFC 7636) — enforce before any token is minted. A code issued
        // without a code_challenge fails here, closing the PKCE downgrade where
        // an attacker omits the challenge at /authorize and the token grant
        // then trivially passes with no verifier.
        var pkceError = VerifyPkce(codeInfo, request.CodeVerifier);
        if (pkceError is not null)
        {
            Count("PkceFailed");
            return Result.Failure<TokenResponseDto>(pkceError);
        }

        // The nonce stored with the code is passed through so the id token can echo it.
        var Token = await GenerateToken(client, request.GrantType, request.Issuer, UserName, codeInfo.Nonce);
        return Token;
    }

    if (request.GrantType == "refresh_token")
    {
        // Three checks run in order: the token exists, it was issued to this same client (ordinal,
        // case-sensitive), and it names a subject.
        var RefreshToken = await _pulse.Tokens.GetAsync(request.RefreshToken ?? "");
            // First check if the token exists
        if (RefreshToken is null)
        {
            Count("InvalidRefreshToken");
            return Result.Failure<TokenResponseDto>(AuthErrors.InvalidOrExpiredToken("refresh"));
        }

            //Now check if the token is for the current client.
        if (!string.Equals(RefreshToken.ClientId, client.Id, StringComparison.Ordinal))
        {
            Count("InvalidRefreshToken");
            return Result.Failure<TokenResponseDto>(AuthErrors.InvalidOrExpiredToken("refresh"));
        }

        // Deletion comes before the subject check, so a refresh token is spent as soon as it
        // passes the client check; a replacement is minted only if GenerateToken reaches its
        // offline_access step.
        try
        {
            // Now delete the refresh token from the store (it has to be.)
            await _pulse.Tokens.DeleteAsync(request.RefreshToken ?? "");
        }
        catch (Exception ex)
        {
            Count("StorageError");
            return Result.Failure<TokenResponseDto>(Error.StorageError(ex.Message));
        }
            // And then check that the refresh token belongs to a logged in user
        if (string.IsNullOrWhiteSpace(RefreshToken.Subject))
        {
            Count("InvalidRefreshToken");
            return Result.Failure<TokenResponseDto>(AuthErrors.InvalidOrExpiredToken("refresh"));
        }

            var Token = await GenerateToken(client, request.GrantType, request.Issuer, RefreshToken.Subject);
            return Token;
    }

    // Any other grant type, including a null one, ends here.
    Count("UnsupportedGrant");
    return Result.Failure<TokenResponseDto>(AuthErrors.InvalidGrantType);
}

/// <summary>
/// Validates the PKCE <c>code_verifier</c> against the stored <c>code_challenge</c>
/// (RFC 7636). The S256 method is mandatory; S256 is computed as
/// <c>BASE64URL-ENCODE(SHA256(ASCII(code_verifier)))</c> per RFC 7636 §4.2.
/// Returns the failure <see cref="Error"/>, or <c>null</c> when verification passes.
/// </summary>
private static Error? VerifyPkce(PulseEndpoints.CodeInfo codeInfo, string? codeVerifier)
{
    // Checks run in a fixed order so the error names the first problem: no stored challenge, then
    // a method other than exactly S256 (plain is refused and the match is case-sensitive), then a
    // missing verifier.
    if (string.IsNullOrWhiteSpace(codeInfo.CodeChallenge))
    {
        return AuthErrors.MissingCodeChallenge;
    }

    if (!string.Equals(codeInfo.CodeChallengeMethod, "S256", StringComparison.Ordinal))
    {
        return AuthErrors.UnsupportedCodeChallengeMethod(codeInfo.CodeChallengeMethod);
    }

    if (string.IsNullOrWhiteSpace(codeVerifier))
    {
        return AuthErrors.MissingCodeVerifier;
    }

    // SHA-256 yields 32 bytes, which Base64UrlEncoder turns into 43 unpadded characters, so a
    // stored challenge of any other length fails the fixed-time compare.
    var computedChallenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
    if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(computedChallenge),
            Encoding.ASCII.GetBytes(codeInfo.CodeChallenge)))
    {
        return AuthErrors.InvalidCodeVerifier;
    }

    return null;
}

/// <summary>
/// Every token in one response shares the first key the store returns, its kid, one issue time and
/// one expiry.
/// </summary>
private async Task<Result<TokenResponseDto>> GenerateToken(Client Client, string GrantType, string Issuer, string Subject, string? nonce = null)
    {
        var keys = await _pulse.Keys.GetAllAsync();
        var ActiveKey = keys.FirstOrDefault();
        if (ActiveKey is null)
        {
            Count("NoSigningKey");
            return Result.Failure<TokenResponseDto>(AuthErrors.NoKeyAvailable);
        }

        var PrivateKeyString = ActiveKey.Private;
        // The stored private key is Base64 text of a PKCS#8 blob; malformed text throws here
        // instead of producing a failure result.
        var rsa = RSA.Create();

        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(PrivateKeyString), out _);

        var RsaSecurityKey = new RsaSecurityKey(rsa)
        {
            KeyId = ActiveKey.Id
        };

        var Creds = new SigningCredentials(RsaSecurityKey, "RS256");

        var Now = DateTime.UtcNow;
        // TokenExpiry is in seconds and drives both exp and ExpiresIn: with 3600, a token issued
        // at 12:00:00 UTC expires at 13:00:00 and the response reports 3600.
        var Expiry = Now.AddSeconds(Client.TokenExpiry);

        var Claims = new List<Claim>{
            new("sub", Subject),
            new("jti", Guid.NewGuid().ToString()),
            new(ClientIdClaim, Client.Id)
        };

        // Every token names its client in `aud`, plus the client's configured
        // audiences, and never the reserved shared portal audience. Reserved /
        // blank names are dropped.
        if (!ReservedAudiences.IsReserved(Client.Id))
        {
            Claims.Add(new Claim("aud", Client.Id));
        }
        // Example: client "web" with audiences "api", "web", " " and "urn:selravo:portal" gets aud
        // "web" then "api"; the repeat of the id, the blank and the reserved entry are skipped,
        // though two equal "api" entries would both be added.
        if (Client.Audiences is { Count: > 0 })
        {
            foreach (var audience in Client.Audiences
                         .Where(a => !string.IsNullOrWhiteSpace(a) && !ReservedAudiences.IsReserved(a)))
            {
                if (audience != Client.Id)
                {
                    Claims.Add(new Claim("aud", audience));
                }
            }
        }

        // The role claim depends on a user lookup by subject; an unknown user or a
        // non-administrator simply gets no role claim.
        if (GrantType == "authorization_code" || GrantType == "refresh_token")
        {
            // Administrators get the role claim on interactive tokens.
            var user = await _pulse.Users.GetAsync(Subject);
            if (user?.IsAdministrator == true)
            {
                Claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    "pulse:administrator"));
            }
        }

            // The audience argument is null, so aud comes only from the claims list, where several
            // aud claims are written as a JSON array.
            var Token = new JwtSecurityToken(Issuer, null, Claims, Now, Expiry, Creds);
            Token.Header["kid"] = ActiveKey.Id;

            var TokenHandler = new JwtSecurityTokenHandler();
            var AccessToken = TokenHandler.WriteToken(Token);

            var Response = new TokenResponseDto
            {
                AccessToken = AccessToken,
                TokenType = "Bearer",
                ExpiresIn = Client.TokenExpiry
            };

            if (GrantType == "authorization_code" || GrantType == "refresh_token")
            {
                // exp and iat are Unix seconds typed as Integer64, computed from the same Now and
                // Expiry as the access token.
                var idtokenClaims = new List<Claim>
                {
                    new("iss", Issuer),
                    new("sub", Subject),
                    new("exp", EpochTime.GetIntDate(Expiry).ToString(), ClaimValueTypes.Integer64),
                    new("iat", EpochTime.GetIntDate(Now).ToString(), ClaimValueTypes.Integer64)
                };

                // Same audience rules as the access token.
                if (!ReservedAudiences.IsReserved(Client.Id))
                {
                    idtokenClaims.Add(new Claim("aud", Client.Id));
                }
                if (Client.Audiences is { Count: > 0 })
                {
                    foreach (var audience in Client.Audiences
                                 .Where(a => !string.IsNullOrWhiteSpace(a) && !ReservedAudiences.IsReserved(a)))
                    {
                        if (audience != Client.Id)
                        {
                            idtokenClaims.Add(new Claim("aud", audience));
                        }
                    }
                }

                // Nonce round-trip: when the authorize request carried a nonce
                // (OIDC replay protection), the issued id_token echoes it in
                // the nonce claim.
                if (!string.IsNullOrEmpty(nonce))
                {
                    idtokenClaims.Add(new Claim("nonce", nonce));
                }

                // The user is read a second time; with no match the id token has no name or role,
                // and otherwise the name is first and last name joined by a space.
                var userIdToken = await _pulse.Users.GetAsync(Subject);
                if (userIdToken is not null)
                {
                    idtokenClaims.Add(new Claim("name", $"{userIdToken.Firstname} {userIdToken.Lastname}"));
                    if (userIdToken.IsAdministrator)
                    {
                        idtokenClaims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "pulse:administrator"));
                    }
                }

                var idtoken = new JwtSecurityToken(Issuer, null, idtokenClaims, Now, Expiry, Creds);
                idtoken.Header["kid"] = ActiveKey.Id;
                var idTokenHandler = new JwtSecurityTokenHandler();
                var idTokenString = idTokenHandler.WriteToken(idtoken);
                Response.IdToken = idTokenString;

                // A refresh token is stored and returned only when the client's scopes include
                // offline_access; if storing fails, the tokens already built are dropped and a
                // storage error is returned.
                if (Client.Scopes.Contains("offline_access"))
                {
                    var RefreshToken = Selravo.Pulse.Domain.Auth.Token.Create(Subject, Client.Id, Selravo.Pulse.Domain.Auth.Token.Types.Refresh);
                    try
                    {
                        await _pulse.Tokens.AddAsync(RefreshToken);
                    }
                    catch (Exception ex)
                    {
                        Count("StorageError");
                        return Result.Failure<TokenResponseDto>(Error.StorageError(ex.Message));
                    }

                    Response.RefreshToken = RefreshToken.Id;
                }
            }
            // The success metric is tagged with the grant type and counted only after every token
            // in the response has been built.
            _usage?.Increment(Selravo.Pulse.Services.Metrics.PulseUsageMetrics.TokensIssuedBy(GrantType));
            return Result.Success(Response);
    }
}
