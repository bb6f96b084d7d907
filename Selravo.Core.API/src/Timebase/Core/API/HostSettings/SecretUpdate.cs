using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Selravo.Core.Auth;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// The single shared contract for writing a secret in settings (across the connection <c>Auth</c>
/// panel's PATCH and the host-settings <c>settings.config</c> save). A UI secret control
/// (PasswordInput) cannot tell a blank field from an untouched one (a redacting server deliberately hands
/// a populated secret back as an empty field, and a user clears one by erasing it), so a naive
/// save would wipe every secret on every unrelated save. The boundary therefore distinguishes three
/// intents:
/// <list type="bullet">
///   <item><see cref="Keep"/> -> the field's key is <b>absent</b>; the stored secret is left untouched.</item>
///   <item><see cref="Clear"/> -> the field is an explicit JSON <c>null</c>; the stored secret is deleted.</item>
///   <item><see cref="Set"/> -> a non-blank value; the new secret replaces the old.</item>
/// </list>
/// Only secret-bearing fields adopt this marker; all other fields keep plain string semantics.
/// </summary>
[JsonConverter(typeof(SecretUpdateJsonConverter))]
public readonly record struct SecretUpdate
{
    /// The message returned alongside <see cref="MovedIdentityProviderResult"/>: ready to forward as-is.
    public const string MovedIdentityProviderMessage =
        "Enter the client secret again: the stored secret is only kept for the identity provider it was saved with.";

    /// <summary>
    /// Only Clear and Set use this constructor; Keep is the default struct, so Change defaults to
    /// Keep.
    /// </summary>
    private SecretUpdate(SecretChange change, string? value)
    {
        Change = change;
        Value = value;
    }

    /// What to do with the stored secret: leave it, delete it, or replace it.
    public SecretChange Change { get; }

    /// The new secret; present only for <see cref="SecretChange.Set"/>.
    public string? Value { get; }

    /// Leave the stored secret untouched.
    public static SecretUpdate Keep => default;

    /// Delete the stored secret.
    public static SecretUpdate Clear => new(SecretChange.Clear, null);

    /// Replace the stored secret with a non-blank value. A blank value collapses to <see cref="Keep"/>.
    public static SecretUpdate Set(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Keep : new SecretUpdate(SecretChange.Set, value);

    /// <summary>
    /// Classifies a secret field from the raw submitted body, which is what distinguishes the three
    /// states a flat-string client cannot:
    /// <list type="bullet">
    ///   <item><paramref name="present"/> false → <see cref="Keep"/> (the key is absent).</item>
    ///   <item>Present JSON <c>null</c> → <see cref="Clear"/> (the explicit-null convention).</item>
    ///   <item>A string → <see cref="Set"/>; blank collapses to <see cref="Keep"/>.</item>
    /// </list>
    /// Any other scalar (a number or boolean) is rendered with <c>JsonNode.ToString()</c> to match a typed
    /// string read; an object or array keeps the stored secret.
    /// </summary>
    public static SecretUpdate From(bool present, JsonNode? submitted)
    {
        if (!present)
        {
            return Keep;
        }

        switch (submitted)
        {
            case null:
                return Clear;

            // Objects and arrays are ignored rather than turned into a secret string.
            case not JsonValue:
                return Keep;

            // A number or boolean is stored as its text, e.g. 1234 becomes "1234".
            case JsonValue value when value.GetValueKind() != JsonValueKind.String:
                return Set(value.ToString());

            default:
                return Set(submitted.GetValue<string>());
        }
    }

    /// <summary>
    /// Overriding the record's printer keeps the secret out of ToString and logs; only the change
    /// kind shows.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"Change = {Change}");

        if (Change == SecretChange.Set)
        {
            builder.Append(", Value = [redacted]");
        }

        return true;
    }

    /// The resulting stored secret: <c>stored</c> on <see cref="Keep"/>, <c>null</c> (deleted) on
    /// <see cref="Clear"/>, the new value on <see cref="Set"/>.
    public string? Apply(string? stored) =>
        Change switch
        {
            SecretChange.Set => Value,
            SecretChange.Clear => null,
            _ => stored,
        };

    /// Refuses to carry the STORED secret to a DIFFERENT identity provider. A secret is only a credential for
    /// a specific identity provider, so keeping it after <c>Host/Port/UseTls</c> changed would leave the
    /// connection holding credentials the new provider will not accept. Scoped deliberately: ONLY the
    /// keep-the-stored-secret path (<see cref="Keep"/>), ONLY in Custom client mode, ONLY a secret that
    /// actually exists (<paramref name="storedSecret"/> non-blank), ONLY relative to the stored
    /// <paramref name="stored"/> address. Entering a NEW secret or clearing it is never refused. Returns the
    /// message rather than an <c>IResult</c> so a non-ASP.NET caller can translate the refusal.
    public string? RefuseForMovedIdentityProvider(
        ConnectionAuthMode mode,
        string? storedSecret,
        IdentityProviderAddress stored,
        IdentityProviderAddress next)
    {
        // All four conditions must hold; Set and Clear never refuse, whatever the address.
        bool refuse =
            Change == SecretChange.Keep
            && mode == ConnectionAuthMode.Custom
            && !string.IsNullOrWhiteSpace(storedSecret)
            && !stored.SameAs(next);
        return refuse ? MovedIdentityProviderMessage : null;
    }

    /// The <c>400</c> for <see cref="RefuseForMovedIdentityProvider"/>: one contract shared by the connection
    /// Auth panel's PATCH and the host-settings save, so neither drifts from it.
    public static IResult MovedIdentityProviderResult(string field) => Results.BadRequest(
        new
        {
            error = MovedIdentityProviderMessage,
            field,
        });


    /// Applies this marker onto a settings-file object under <paramref name="key"/>: removes the key on
    /// <see cref="Clear"/>, writes a plain string on <see cref="Set"/>, and does nothing at all on
    /// <see cref="Keep"/> [an untouched secret must not vanish from the file].
    public void ApplyTo(JsonObject target, string key)
    {
        switch (Change)
        {
            case SecretChange.Set:
                // Value is non-blank here because Set only builds this state from a non-blank
                // string.
                target[key] = Value!;
                break;

            case SecretChange.Clear:
                target.Remove(key);
                break;
        }
    }
}
