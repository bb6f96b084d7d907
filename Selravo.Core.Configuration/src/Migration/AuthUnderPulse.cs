namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;

/// <summary>
/// The 2.0 migration that gives <c>Pulse</c> its own session: <c>Pulse.Auth</c> in 3.0, and the flat
/// <c>Auth</c> and <c>Auth:IdP</c> of 2.0.
/// </summary>
/// <remarks>
/// <para>
/// Beneath 3.0, the host document nested its client credentials under <c>Auth:IdP</c>, so the two
/// lifetimes shared one object. In 3.0 <c>Pulse</c> has its own <c>Pulse.Auth</c>.
/// </para>
/// </remarks>
public static class AuthUnderPulse
{
  /// <summary>
  /// Section name of the legacy connection-credential block under 2.0.
  /// </summary>
  public const string LegacyAuthSection = "Auth";

  /// <summary>
  /// Section name of the legacy IdP block under the 2.0 <c>Auth</c> tree.
  /// </summary>
  public const string LegacyIdPProperty = "IdP";

  const string ClientIdProperty = "ClientId";

  /// <summary>
  /// The substring strips the "Pulse:" prefix, so this evaluates to "Auth", the key of the block
  /// nested inside the Pulse section.
  /// </summary>
  readonly static string AuthPropertyUnderPulse =
    "Pulse:Auth".Substring("Pulse".Length + 1);

  /// <summary>
  /// The keys <c>Pulse</c> keeps from the block it shared with the host.
  /// </summary>
  /// <remarks>
  /// Only these move; the rest of the legacy block stays where it is.
  /// </remarks>
  public static readonly IReadOnlyList<string> MovedClientKeys =
    ["Enabled", "ClientId", "ClientSecret"];

  /// <summary>
  /// Folds the 2.0 shape into the 3.0 one, in place, and returns the same document.
  /// </summary>
  /// <remarks>
  /// A document without a legacy <c>Auth</c> section is returned as it is. Otherwise the address keys
  /// move from <c>Auth:IdP</c> to <c>Pulse</c>, the client keys move into <c>Pulse</c>'s own
  /// <c>Auth</c> block when the legacy block carried an <c>IdP</c> or a <c>ClientId</c>, and the
  /// legacy section is removed once it is empty.
  /// </remarks>
  public static JsonObject Fold(JsonObject root)
  {
    _ = root ?? throw new ArgumentNullException(nameof(root));

    // A missing Auth section, or one that is not an object, means there is nothing to fold, so the
    // document comes back unchanged.
    if (JsonCase.Get(root, LegacyAuthSection) is not JsonObject legacy)
      return root;

    var pulse = PulseSectionOf(root);

    var idP = JsonCase.Get(legacy, LegacyIdPProperty) as JsonObject;
    // Decided before any key is detached, because the loop below removes ClientId from the legacy
    // block and would change the answer.
    var effectsClient =
      idP is not null || JsonCase.Get(legacy, ClientIdProperty) is not null;

    // Address keys are always settled, even without an IdP block, so Pulse ends up with a Host,
    // Port and UseTls whichever way the document started.
    MoveAddressKey(pulse, idP, "Host", () => JsonValue.Create("localhost"));
    MoveAddressKey(pulse, idP, "Port", () => JsonValue.Create(4542));
    MoveAddressKey(pulse, idP, "UseTls", () => JsonValue.Create(true));

    if (effectsClient)
      foreach (var key in MovedClientKeys)
      {
        // Detaching happens before the Contains check, so a legacy value is removed from the old
        // block even when Pulse already has its own and the legacy value is dropped.
        if ((JsonCase.Detach(legacy, key) ?? (idP is null ? null : JsonCase.Detach(idP, key)))
            is not JsonNode moved)
          continue;

        // Fetched inside the loop so the Auth block under Pulse is only created when at least one
        // key is actually moved.
        var auth = PulseAuthOf(pulse);
        if (!JsonCase.Contains(auth, key))
          auth[key] = moved;
      }

    // The IdP block goes whether or not it still holds keys; the Auth section itself is removed
    // only once nothing else is left in it.
    JsonCase.Remove(legacy, LegacyIdPProperty);
    if (legacy.Count == 0)
      JsonCase.Remove(root, LegacyAuthSection);

    return root;
  }

  /// <summary>
  /// The document's <c>Pulse</c> object, made if it is missing.
  /// </summary>
  static JsonObject PulseSectionOf(JsonObject root)
  {
    if (JsonCase.Get(root, "Pulse") is JsonObject existing)
      return existing;

    var section = new JsonObject();
    root["Pulse"] = section;
    return section;
  }

  /// <summary>
  /// Moves one connection-address key from <c>Auth:IdP</c> to <c>Pulse</c>, or supplies the address the
  /// host was always listening on.
  /// </summary>
  /// <remarks>
  /// A key already present on <c>Pulse</c> is authoritative and is left alone.
  /// </remarks>
  static void MoveAddressKey(
    JsonObject pulse,
    JsonObject? idP,
    string key,
    Func<JsonNode?> defaultValue)
  {
    // Detached first so the IdP copy is removed even when Pulse already holds the key and wins.
    var moved = idP is null ? null : JsonCase.Detach(idP, key);

    if (JsonCase.Contains(pulse, key))
      return;

    // The default factory runs only when neither Pulse nor IdP supplies the key, for example Port
    // becomes 4542 on a document with no IdP block.
    pulse[key] = moved ?? defaultValue();
  }

  /// <summary>
  /// The object the client credentials are to live in, made if it is missing.
  /// </summary>
  static JsonObject PulseAuthOf(JsonObject pulse)
  {
    if (JsonCase.Get(pulse, AuthPropertyUnderPulse) is JsonObject existing)
      return existing;

    var auth = new JsonObject();
    pulse[AuthPropertyUnderPulse] = auth;
    return auth;
  }
}
