namespace Selravo.Core.Configuration.Migration;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Auth;

/// <summary>
/// Old connection flags to the 3.0 <c>Mode</c> shape, and the notice that says so when a flag cannot
/// be read.
/// </summary>
/// <remarks>
/// <para>
/// A turned-off connection (<c>Enabled: false</c>) becomes <c>Off</c>, an enabled one becomes
/// <c>Host</c>, and <c>Custom</c> only where <c>Override</c> is true or, without <c>Override</c>, the
/// block names its own client.
/// </para>
/// <para>
/// An <c>Enabled</c> that is neither true nor false becomes <c>Off</c> and is reported.
/// </para>
/// </remarks>
public static class LegacyConnectionAuth
{
  const string EnabledKey = "Enabled";

  const string OverrideKey = "Override";

  const string ModeKey = "Mode";

  const string ClientIdKey = "ClientId";

  /// <summary>
  /// Whether the block is the old shape, so callers can tell a converted document from a native one.
  /// </summary>
  /// <remarks>
  /// Keyed on an explicit <c>Enabled</c> rather than on the absence of <c>Mode</c>. A block that
  /// carries a <c>Mode</c> reads as native.
  /// </remarks>
  public static bool HasLegacyFlags(JsonObject auth)
  {
    _ = auth ?? throw new ArgumentNullException(nameof(auth));

    // A block with a usable Mode is native even if it still carries Enabled.
    return !HasMode(auth) && Find(auth, EnabledKey).Key is not null;
  }

  /// <summary>
  /// Whether the block already states its identity.
  /// </summary>
  /// <remarks>
  /// Any non-null <c>Mode</c> except an empty string, malformed ones included: a value the enum does
  /// not recognise is still a statement of intent that <see cref="ConnectionAuthMode"/> owns the
  /// reading of.
  /// </remarks>
  static bool HasMode(JsonObject auth)
  {
    var mode = Find(auth, ModeKey);

    if (mode.Key is null || mode.Value is null)
      return false;

    // A non-string Mode, such as a number or object, also counts as a stated mode; only null or an
    // empty string does not.
    return mode.Value is not JsonValue value
      || value.GetValueKind() is not JsonValueKind.String
      || !string.IsNullOrEmpty(value.GetValue<string>());
  }

  /// <summary>
  /// The mode a block now means, flags and all, without changing a byte of it.
  /// </summary>
  /// <remarks>
  /// <see cref="Rewrite"/> produces the same mode for the same input, so a host that only reads the
  /// block and one that rewrites it agree.
  /// </remarks>
  public static ConnectionAuthMode ModeFor(JsonObject auth)
  {
    _ = auth ?? throw new ArgumentNullException(nameof(auth));

    // An unreadable Enabled wins over every other flag and maps to Off.
    if (UnrecognisedEnabled(auth) is not null)
      return ConnectionAuthMode.Off;

    var enabled = IsTrue(Find(auth, EnabledKey).Value);

    // Override present decides between Host and Custom even when ClientId is set; Enabled false
    // still gives Off first.
    if (Find(auth, OverrideKey).Key is not null)
      return !enabled
        ? ConnectionAuthMode.Off
        : !IsTrue(Find(auth, OverrideKey).Value)
          ? ConnectionAuthMode.Host
          : ConnectionAuthMode.Custom;

    // A missing Enabled reads as false here, so a block without it maps to Off.
    if (!enabled)
      return ConnectionAuthMode.Off;

    return !NamesAClient(auth)
      ? ConnectionAuthMode.Host
      : ConnectionAuthMode.Custom;
  }

  /// <summary>
  /// <see cref="ModeFor(JsonObject)"/> plus the notice, for the one value it cannot interpret.
  /// </summary>
  public static ConnectionAuthMode ModeFor(
    JsonObject auth,
    string file,
    string path,
    string modeKey = ModeKey)
  {
    var mode = ModeFor(auth);

    if (UnrecognisedEnabled(auth) is { } found)
      MigrationNotices.Report(
        new MigrationNotice(
          file,
          path,
          $"{file}: the connection Auth block at {path} has \"{found.Key}\": " +
          $"{Render(found.Value)}, which is not true or false, so it is not clear " +
          $"which identity this connection should use. It has been set to " +
          $"\"{modeKey}\": \"Off\" and sends no token until it is fixed. To fix it, " +
          $"edit {path} in {file} and set \"{modeKey}\" to \"Host\" or \"Custom\"."));

    return mode;
  }

  /// <summary>
  /// The block rewritten into the new shape, keeping every key it came with.
  /// </summary>
  /// <param name="auth">
  /// The block to convert, mutated in place.
  /// </param>
  /// <param name="pascalKeys">
  /// PascalCase key names for the host document; lower-case for module ones.
  /// </param>
  /// <param name="file">
  /// The file the block came from, for the notice.
  /// </param>
  /// <param name="hostClientId">
  /// The host's own client id, when the caller knows it.
  /// </param>
  /// <returns>
  /// <c>null</c> when the block carries no legacy flags and was not touched, so the caller
  /// can leave its file alone too; otherwise the mode the rewrite wrote out.
  /// </returns>
  /// <remarks>
  /// The <c>ClientId</c> and <c>ClientSecret</c> are carried across verbatim but do no work in the
  /// <see cref="ConnectionAuthMode.Host"/> case.
  /// </remarks>
  public static ConnectionAuthMode? Convert(
    JsonObject auth,
    bool pascalKeys,
    string file = "the configuration file",
    string? hostClientId = null)
  {
    _ = auth ?? throw new ArgumentNullException(nameof(auth));

    if (!HasLegacyFlags(auth))
      return null;

    return Rewrite(auth, pascalKeys, file, PathOf(auth), hostClientId);
  }

  /// <summary>
  /// Rewrites the block into the <c>Mode</c> shape unless it already states one.
  /// </summary>
  /// <returns>
  /// <c>null</c> when the block already carries a <c>Mode</c> and was not touched; otherwise the mode
  /// the rewrite wrote out.
  /// </returns>
  public static ConnectionAuthMode? Lift(
    JsonObject auth,
    bool pascal,
    string file,
    string path,
    string? hostClientId = null)
  {
    _ = auth ?? throw new ArgumentNullException(nameof(auth));

    if (HasMode(auth))
      return null;

    return Rewrite(auth, pascal, file, path, hostClientId);
  }

  static ConnectionAuthMode Rewrite(
    JsonObject auth,
    bool pascal,
    string file,
    string path,
    string? hostClientId)
  {
    var mode = pascal ? ModeKey : "mode";

    // The notice names the key spelling the rewrite is about to write, mode or Mode.
    var mapped = ModeFor(auth, file, path, modeKey: mode);

    // Values are cloned before Clear, since a node can have only one parent and Clear detaches the
    // originals.
    var carried = auth.Where(pair =>
        !IsKey(pair.Key, EnabledKey) && !IsKey(pair.Key, OverrideKey) && !IsKey(pair.Key, ModeKey))
      .Select(pair => (pair.Key, Value: pair.Value?.DeepClone()))
      .ToList();

    // Cleared and rebuilt so Mode is written first, followed by the remaining keys in their
    // original order.
    auth.Clear();

    auth[mode] = mapped.ToString();

    foreach (var (key, value) in carried)
      auth[key] = value;

    // An override with the host's own client id is not an override at all.
    return mapped == ConnectionAuthMode.Custom
      && SameAsHostAuth.Collapse(auth, hostClientId)
      ? ConnectionAuthMode.Host
      : mapped;
  }

  /// <summary>
  /// Whether the block names its own client at all, meaning <c>Custom</c> is earned and not invented.
  /// </summary>
  static bool NamesAClient(JsonObject auth) =>
    Find(auth, ClientIdKey).Value is JsonValue value
    && value.GetValueKind() is JsonValueKind.String
    && !string.IsNullOrWhiteSpace(value.GetValue<string>());

  /// <summary>
  /// The signals that genuinely said nothing, and how the file had said it.
  /// </summary>
  static KeyValuePair<string, JsonNode?>? UnrecognisedEnabled(JsonObject auth)
  {
    var enabled = Find(auth, EnabledKey);

    if (enabled.Key is null)
      return null;

    var value = enabled.Value as JsonValue;

    // String forms count as recognised when bool.TryParse accepts them, so "true" or "False" pass
    // while "yes", "" or a number are reported.
    var recognised =
      value is not null &&
      (value.GetValueKind() is JsonValueKind.String
        ? bool.TryParse(value.GetValue<string>(), out _)
        : value.GetValueKind() is JsonValueKind.True or JsonValueKind.False);

    return recognised ? null : enabled;
  }

  /// <summary>
  /// A value in the words the migration note uses: <c>"banana"</c>, <c>""</c>, <c>null</c>.
  /// </summary>
  static string Render(JsonNode? value) => value?.ToJsonString() ?? "null";

  /// <summary>
  /// Where the block sits in its document, as a colon-separated path.
  /// </summary>
  static string PathOf(JsonNode node)
  {
    List<string> parts = [];

    // Stops at the root, which has no name, so a block directly under the root yields a
    // single-part path.
    for (JsonNode? current = node; ; current = current.Parent)
    {
      if (current.Parent is null)
        break;

      // Array elements contribute their index, formatted invariantly so the path does not depend
      // on culture.
      parts.Add(current.Parent is JsonArray
        ? current.GetElementIndex().ToString(CultureInfo.InvariantCulture)
        : current.GetPropertyName());
    }

    parts.Reverse();
    return string.Join(':', parts);
  }

  /// <summary>
  /// The reading of a boolean-ish value: a real true, or a string that parses as true.
  /// </summary>
  static bool IsTrue(JsonNode? node) =>
    node is JsonValue value &&
    (value.GetValueKind() is JsonValueKind.True
      || (value.GetValueKind() is JsonValueKind.String
        && bool.TryParse(value.GetValue<string>(), out var word)
        && word));

  /// <summary>
  /// The first key matching case-insensitively wins when a document spells a key twice.
  /// </summary>
  static KeyValuePair<string, JsonNode?> Find(JsonObject node, string name) =>
    node.FirstOrDefault(pair => IsKey(pair.Key, name));

  static bool IsKey(string key, string name) =>
    string.Equals(key, name, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// The named object under <paramref name="node"/>, or null, whichever spelling the document wrote.
  /// </summary>
  public static JsonObject? ObjectAt(JsonObject? node, string name) =>
    node is null ? null : Find(node, name).Value as JsonObject;
}
