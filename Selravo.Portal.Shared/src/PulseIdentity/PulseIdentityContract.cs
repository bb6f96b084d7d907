using Microsoft.IdentityModel.Tokens;

namespace Selravo.Portal.Shared.PulseIdentity;

/// <summary>
/// The contract constants shared by the end that mints the Pulse identity token and the end that
/// verifies it, so the two can never drift.
/// </summary>
public static class PulseIdentityContract
{
   /// <summary>The request header carrying one verifiable identity token.</summary>
   public const string Header = "X-Pulse-Identity";

   /// <summary>
   /// The JWT <c>typ</c> -- a token minted for any other purpose carries a different type string,
   /// so this token can never be replayed as an ordinary access token.
   /// </summary>
   public const string TokenType = "pulse-identity+jwt";

   /// <summary>The only accepted signing algorithm -- pinned, never negotiated from the token.</summary>
   public const string Algorithm = SecurityAlgorithms.RsaSha256;

   /// <summary>The pinned issuer both ends stamp and demand.</summary>
   public const string Issuer = "urn:selravo:pulse";

   /// <summary>The pinned audience both ends stamp and demand.</summary>
   public const string Audience = "urn:selravo:portal";

   /// <summary>The claim carrying the presented Pulse instance id.</summary>
   public const string SerialClaim = "sub";

   /// <summary>The key-material header (RFC 7517 jwk).</summary>
   public const string JwkHeader = "jwk";

   /// <summary>Forbidden as a claim in this token.</summary>
   public const string ForbiddenClientIdClaim = "client_id";

   /// <summary>Minimum RSA modulus size in bits.</summary>
   public const int MinimumKeySizeBits = 2048;

   /// <summary>The HTTP status a refused identity-carrying request is answered with.</summary>
   public const int RefusalStatusCode = 403;

   /// <summary>Token lifetime -- <c>exp - iat</c> is capped to this.</summary>
   public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

   /// <summary>The clock skew allowed between the token's time claims and the verifier's clock.</summary>
   public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

   /// <summary>
   /// The marker a refused hub handshake puts in front of its reason in the close-status
   /// description, shared here so the portal and the client can never disagree on it.
   /// </summary>
   public const string HubRefusalPrefix = "pulse-identity-refused:";

   /// <summary>
   /// The close description a refused hub handshake carries: <see cref="HubRefusalPrefix"/>, then
   /// the reason.
   /// </summary>
   public static string FormatHubRefusal(string reason)
      => HubRefusalPrefix + reason;

   /// <summary>
   /// Pulls the reason back out of a close description: the text right after
   /// <see cref="HubRefusalPrefix"/> made of lowercase ASCII letters and underscores, accepted only
   /// when it is a reason this end knows about.
   /// </summary>
   /// <param name="message">Any text that might carry the close description.</param>
   /// <param name="reason">The reason, when the text is a structured refusal; empty otherwise.</param>
   /// <returns>True only for a structured, understood refusal.</returns>
   public static bool TryParseRefusal(string message, out string reason)
   {
      // Cleared first so every early false return leaves the out value empty, never null.
      reason = string.Empty;
      if (string.IsNullOrEmpty(message)) return false;

      // Ordinal search so culture rules never affect matching; the marker may sit anywhere in the
      // text, not only at the start.
      var at = message.IndexOf(HubRefusalPrefix, StringComparison.Ordinal);
      if (at < 0) return false;

      // Step past the marker, e.g. "pulse-identity-refused:token_time" leaves at on the "t" of
      // token_time.
      at += HubRefusalPrefix.Length;
      // Scan only lowercase ASCII letters and underscores, so "unsigned (x)" yields "unsigned" and
      // stops at the space.
      var end = at;
      while (end < message.Length && (char.IsAsciiLetterLower(message[end]) || message[end] == '_')) end++;

      // Everything after the reason's own characters is never consulted.
      var piece = message[at..end];
      // An empty or unknown piece is rejected here, so a caller never sees a reason outside the
      // closed set.
      if (!PulseIdentityRefusalReasons.IsKnown(piece)) return false;
      reason = piece;
      return true;
   }

   /// <summary>
   /// The stable thumbprint of an RSA public key: the RFC 7638 JWK thumbprint (SHA-256 of the
   /// canonical JWK), base64url encoded without padding.
   /// </summary>
   /// <param name="publicKey">The RSA public key.</param>
   /// <returns>The base64url (unpadded) RFC 7638 SHA-256 thumbprint.</returns>
   public static string Thumbprint(JsonWebKey publicKey)
   {
      // Throws rather than hashing a missing key, so a thumbprint always belongs to a real key.
      ArgumentNullException.ThrowIfNull(publicKey);
      // Unpadded base64url keeps the value usable in URLs and headers without escaping.
      return Base64UrlEncoder.Encode(publicKey.ComputeJwkThumbprint());
   }
}
