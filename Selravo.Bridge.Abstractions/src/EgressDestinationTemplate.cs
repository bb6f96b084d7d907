using System;
using System.Collections.Generic;
using System.Linq;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Parses and resolves egress destination templates. A <c>[...]</c> token names what the destination is expanded
/// from; <c>[[</c> and <c>]]</c> write a literal bracket.
/// </summary>
/// <remarks>
/// <para>
/// A token has a namespace and a leaf: <c>[instance.&lt;x&gt;]</c>, <c>[type.&lt;x&gt;]</c>, <c>[property.&lt;x&gt;]</c>,
/// <c>[subscription.&lt;x&gt;]</c>. Under <c>instance</c>, <c>type</c> and <c>property</c> the leaf is a builtin
/// (<c>uri</c>, <c>name</c>, <c>label</c>); under <c>instance</c> it may also be a bare property name or property path
/// resolved against the instance metadata. <c>[subscription.&lt;x&gt;]</c> reads the subscription's own branch,
/// domain or name.
/// </para>
/// <para>
/// The <c>@</c> sigil selects a builtin explicitly (<c>[instance.@uri]</c>, <c>[property.@name]</c>,
/// <c>[type.@label]</c>). A bare builtin leaf under <c>instance</c> first reads the instance property of that name and
/// only falls back to the builtin when the instance has none; while that metadata is unavailable the token does not
/// resolve.
/// </para>
/// <para>
/// <c>[instance.label]</c>, <c>[type.label]</c> and <c>[property.label]</c> read the label of the entity's URI through
/// the metadata source. Without a URI or a metadata source such a token does not resolve.
/// </para>
/// <para>
/// Token names are trimmed and compared case-insensitively, so <c>[instance.uri]</c>, <c>[Instance.Uri]</c> and
/// <c>[INSTANCE.URI]</c> are the same token. A name with no dot, an unknown namespace, and a namespace with an
/// unrecognised leaf are rejected. The legacy single-token names (<c>[instanceUri]</c>, <c>[propertyUri]</c>,
/// <c>[typeUri]</c>, <c>[branch]</c>, <c>[domain]</c>, <c>[name]</c>) are retired; each is rejected with the
/// namespaced replacement in the message.
/// </para>
/// <para>
/// Every token reports which metadata it reads (<see cref="MetadataNeeds"/>), so a caller can fetch each source once
/// and ask nothing the template never reads.
/// </para>
/// </remarks>
public static class EgressDestinationTemplate
{
    private enum TokenNs
    {
        Subscription,
        Instance,
        Type,
        Property
    }

    private enum TokenShape
    {
        Subscription,
        Builtin,
        Property
    }

    private enum Builtin
    {
        None,
        Uri,
        Name,
        Label
    }

    private enum SubscriptionField
    {
        Branch,
        Domain,
        Name
    }

    private readonly record struct Token(
        string Text,
        TokenNs Ns,
        TokenShape Shape,
        Builtin Builtin,
        SubscriptionField Field,
        bool Sigil,
        string Leaf)
    {
        /// <summary>The trimmed token contents, for diagnostics.</summary>
        public string Text { get; init; } = Text;

        public TokenNs Ns { get; init; } = Ns;

        public TokenShape Shape { get; init; } = Shape;

        public Builtin Builtin { get; init; } = Builtin;

        /// <summary><see cref="TokenShape.Subscription"/> tokens only.</summary>
        public SubscriptionField Field { get; init; } = Field;

        /// <summary><c>@</c> followed the dot: the leaf named a builtin explicitly.</summary>
        public bool Sigil { get; init; } = Sigil;

        /// <summary>The leaf after the dot, without the sigil; for <see cref="TokenShape.Property"/> tokens a property name or property path.</summary>
        public string Leaf { get; init; } = Leaf;
    }

    /// <summary>
    /// Lookup ignores case, so "[InstanceUri]" and "[BRANCH]" also get the replacement message.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyReplacements =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["instanceUri"] = "instance.uri",
            ["propertyUri"] = "property.uri",
            ["typeUri"] = "type.uri",
            ["branch"] = "subscription.branch",
            ["domain"] = "subscription.domain",
            ["name"] = "subscription.name"
        };

    /// <summary>Validate and expand a destination template. On failure <paramref name="unresolvedToken"/> carries the token text.</summary>
    public static bool TryResolve(string template, string instanceUri,
        EgressSubscription subscription, IEgressMetadata metadata,
        out string destination, out string? unresolvedToken)
        => TryResolve(template, instanceUri, subscription, metadata, null, out destination, out unresolvedToken,
            out _);

    /// <summary>
    /// Validate and expand a destination template, optionally cleaning each expanded value on the way through
    /// <paramref name="rules"/>. On success <paramref name="sanitised"/> lists the values a rule changed; it is
    /// <c>null</c> when nothing was changed or the destination could not be resolved.
    /// </summary>
    public static bool TryResolve(string template, string instanceUri,
        EgressSubscription subscription, IEgressMetadata metadata,
        EgressSegmentRules? rules,
        out string destination, out string? unresolvedToken,
        out IReadOnlyList<EgressSanitisedSegment>? sanitised)
    {
        unresolvedToken = null;
        sanitised = null;
        List<EgressSanitisedSegment>? changes = null;

        // A template with no brackets is returned unchanged. One that holds only ']' still goes
        // through the loop, so any "]]" in it is collapsed.
        if (template.IndexOf('[') < 0 && template.IndexOf(']') < 0)
        {
            destination = template;
            return true;
        }

        var sb = new System.Text.StringBuilder(template.Length);
        var i = 0;
        while (true)
        {
            var open = template.IndexOf('[', i);
            if (open < 0)
            {
                AppendLiteral(sb, template, i, template.Length);
                break;
            }

            AppendLiteral(sb, template, i, open);
            // "[[" writes one literal '[' and skips both characters, so the second '[' never opens
            // a token.
            if (open + 1 < template.Length && template[open + 1] == '[')
            {
                sb.Append('[');
                i = open + 2;
                continue;
            }

            // An unclosed '[' is not an error. The rest of the template is copied as it stands and
            // expansion stops. EnumerateTokens also stops here, so Validate reports nothing for
            // it.
            var close = template.IndexOf(']', open + 1);
            if (close < 0)
            {
                sb.Append(template, open, template.Length - open);
                break;
            }

            // A malformed token throws instead of returning false. A false result is kept for
            // tokens that parse but whose value cannot be looked up.
            if (!TryParse(template[(open + 1)..close], out var token, out var error))
                throw new FormatException(error);

            // On a miss, destination holds only the text expanded up to this token, and
            // unresolvedToken holds the trimmed token text.
            if (!TryValue(token, instanceUri, subscription, metadata, out var value))
            {
                destination = sb.ToString();
                unresolvedToken = token.Text;
                return false;
            }

            if (rules != null)
            {
                var cleaned = rules.Apply(value);
                // The reference check is a quick path for rules that hand back the same string.
                // Only values that differ by ordinal comparison are recorded, so sanitised stays
                // null when no rule changed anything.
                if (!ReferenceEquals(cleaned, value) && !string.Equals(cleaned, value, StringComparison.Ordinal))
                    (changes ??= []).Add(new EgressSanitisedSegment(token.Text, value, cleaned));
                value = cleaned;
            }

            sb.Append(value);
            // Scanning resumes after the closing ']'. A ']' inside the token contents cannot
            // occur, because IndexOf stops at the first one.
            i = close + 1;
        }

        destination = sb.ToString();
        sanitised = changes;
        return true;
    }

    /// <summary>Validate tokens only (create/update gate when no metadata context is available). Returns one message per malformed token.</summary>
    public static IReadOnlyList<string> Validate(string template)
    {
        List<string>? errors = null;
        foreach (var raw in EnumerateTokens(template))
            if (!TryParse(raw, out _, out var error))
                (errors ??= []).Add(error!);

        // Returns a shared empty array when every token is well formed.
        return errors ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>
    /// Validate the bare instance tokens of a template against a type whose declaration is in hand. A property token
    /// must name a declared property, or a declared leaf of a compound property, and a bare builtin leaf that the type
    /// declares as a property is reported because it would read that property. Malformed tokens are left to
    /// <see cref="Validate(string)"/>.
    /// </summary>
    public static IReadOnlyList<string> ValidateAgainstType(string template, EgressTypeDeclaration type)
    {
        List<string>? errors = null;
        // The type label is used in messages, with the type URI when the label is empty.
        var what = string.IsNullOrEmpty(type.Label) ? type.TypeUri : type.Label;
        foreach (var raw in EnumerateTokens(template))
        {
            // Malformed tokens are skipped here because Validate reports them.
            if (!TryParse(raw, out var token, out _)) continue;

            // Sigiled tokens never read declared properties, so only bare instance tokens are
            // checked.
            if (token is { Ns: TokenNs.Instance, Sigil: false } instanceToken)
            {
                var written = "[" + instanceToken.Text + "]";
                if (instanceToken.Shape == TokenShape.Builtin)
                {
                    // A bare builtin leaf that the type also declares as a property would resolve
                    // to that property, so it is reported and the sigiled form is suggested.
                    if (type.RootNames.Contains(instanceToken.Leaf))
                        (errors ??= []).Add(
                            $"Token '{written}' resolves the declared property '{instanceToken.Leaf}' of type '{what}', " +
                            $"not the instance's own {instanceToken.Leaf}; use '[instance.@{instanceToken.Leaf}]' " +
                            "for the builtin.");
                }
                else if (instanceToken.Shape == TokenShape.Property)
                {
                    var leaf = instanceToken.Leaf;
                    var dot = leaf.IndexOf('.');
                    // The root is the part before the first dot. For "Address.City" the root is
                    // "Address" and the full path is checked against LeavesByPath.
                    var root = dot < 0 ? leaf : leaf[..dot];
                    if (!type.RootNames.Contains(root))
                        (errors ??= []).Add(
                            $"Token '{written}' names property '{root}', which type '{what}' does not declare; " +
                            "the destination cannot resolve until it does.");
                    else if (dot < 0 && type.IsCompoundRoot(root))
                        (errors ??= []).Add(
                            $"Token '{written}' names compound property '{root}' without a leaf; " +
                            $"use '[instance.{root}.Value]' (leaves: {LeafList(type, root)}).");
                    else if (dot >= 0 && !type.LeavesByPath.ContainsKey(leaf))
                    {
                        var tail = leaf[(dot + 1)..];
                        (errors ??= []).Add(type.IsCompoundRoot(root)
                            ? $"Token '{written}' names leaf '{tail}' of compound property '{root}', " +
                              $"which has no such leaf (leaves: {LeafList(type, root)})."
                            : $"Token '{written}' names leaf '{tail}' of property '{root}', which is not compound " +
                              "and has no leaves.");
                    }
                }
            }
        }

        return errors ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary><c>true</c> when resolving the template reads any metadata at all.</summary>
    public static bool RequiresMetadata(string template)
        => MetadataNeeds(template) != EgressMetadataNeeds.None;

    /// <summary>
    /// Which metadata queries resolving this template actually needs. Token structure alone decides: a
    /// <c>[type.*]</c> token needs no instance at all, and neither does
    /// <c>[subscription.branch|domain|name]</c>. The caller fetches each source once and asks no question the
    /// template never reads.
    /// </summary>
    public static EgressMetadataNeeds MetadataNeeds(string template)
    {
        var needs = EgressMetadataNeeds.None;
        foreach (var raw in EnumerateTokens(template))
        {
            if (!TryParse(raw, out var token, out _)) continue;

            // Subscription tokens, and type or property uri and name tokens, fall through with no
            // needs. They read only the subscription.
            switch (token.Shape)
            {
                case TokenShape.Property:
                    needs |= EgressMetadataNeeds.InstanceProperties;
                    break;

                // A bare instance builtin first probes the instance property of the same name, so
                // it needs the declaration even when it ends at the builtin.
                case TokenShape.Builtin when token.Ns == TokenNs.Instance:
                    // A sigiled instance builtin never reads the instance's declared properties.
                    if (!token.Sigil) needs |= EgressMetadataNeeds.InstanceDeclaration;
                    // An instance label needs the label lookup whether or not the token is
                    // sigiled.
                    if (token.Builtin == Builtin.Label) needs |= EgressMetadataNeeds.InstanceLabel;
                    break;

                case TokenShape.Builtin when token.Ns == TokenNs.Type && token.Builtin == Builtin.Label:
                    needs |= EgressMetadataNeeds.TypeLabel;
                    break;

                case TokenShape.Builtin when token.Ns == TokenNs.Property && token.Builtin == Builtin.Label:
                    needs |= EgressMetadataNeeds.PropertyLabel;
                    break;
            }
        }

        return needs;
    }

    /// <summary>Does the template read anything about the instance?</summary>
    public static bool ContainsInstanceToken(string template)
    {
        foreach (var raw in EnumerateTokens(template))
            if (TryParse(raw, out var token, out _) && token.Ns == TokenNs.Instance)
                return true;

        return false;
    }

    /// <summary>Does this mode emit declarations and instances from one fetch, so each needs its own destination?</summary>
    public static bool EmitsMultipleInstances(SubscriptionMode? mode)
        => mode is SubscriptionMode.Type or SubscriptionMode.TypeProperty;

    /// <summary>
    /// Why an instance token cannot resolve under this mode, or <c>null</c>. A type-description subscription has no
    /// instance to read, so <c>[instance.*]</c> in its destination is an error.
    /// </summary>
    public static string? InstanceTokenError(SubscriptionMode? mode, string? template)
        => mode == SubscriptionMode.TypeDescription && !string.IsNullOrEmpty(template) && ContainsInstanceToken(template)
            ? "A type description subscription has no instance, so its destination cannot use an instance token."
            : null;

    private static IEnumerable<string> EnumerateTokens(string? template)
    {
        // A null or empty template, or one with no '[', yields no tokens. All the checks below
        // then report nothing.
        if (string.IsNullOrEmpty(template) || template.IndexOf('[') < 0) yield break;

        var i = 0;
        while (true)
        {
            var open = template.IndexOf('[', i);
            if (open < 0) yield break;
            // "[[" is skipped the same way TryResolve skips it. This keeps the token lists used by
            // Validate and MetadataNeeds in step with what resolution parses.
            if (open + 1 < template.Length && template[open + 1] == '[') { i = open + 2; continue; }

            var close = template.IndexOf(']', open + 1);
            // An unclosed '[' ends the enumeration, matching TryResolve, which copies that tail
            // literally.
            if (close < 0) yield break;
            yield return template[(open + 1)..close];
            i = close + 1;
        }
    }

    private static bool TryParse(string raw, out Token token, out string? error)
    {
        token = default;
        var trimmed = raw.Trim();

        var dot = trimmed.IndexOf('.');
        if (dot < 0)
        {
            // A dotless name is either a retired legacy name, which gets its replacement in the
            // message, or unknown. The message quotes the raw, untrimmed text as written.
            error = LegacyReplacements.TryGetValue(trimmed, out var replacement)
                ? $"Egress destination token '[{raw}]' was retired for the namespaced token set " +
                  $"(#1532); use '[{replacement}]' instead."
                : UnknownTokenMessage(raw);
            return false;
        }

        // Whitespace around the dot is dropped, so "[instance . uri]" parses like
        // "[instance.uri]". Only the first dot splits the namespace from the leaf, and later dots
        // stay in the leaf as a property path.
        var ns = trimmed[..dot].TrimEnd();
        var leaf = trimmed[(dot + 1)..].TrimStart();

        if (Ci(ns, "subscription"))
        {
            var field = Ci(leaf, "branch") ? SubscriptionField.Branch
                : Ci(leaf, "domain") ? SubscriptionField.Domain
                : Ci(leaf, "name") ? SubscriptionField.Name
                : (SubscriptionField?)null;
            if (field is null) { error = UnknownTokenMessage(raw); return false; }

            token = new Token(trimmed, TokenNs.Subscription, TokenShape.Subscription, Builtin.None, field.Value,
                Sigil: false, leaf);
            error = null;
            return true;
        }

        TokenNs? declared =
            Ci(ns, "instance") ? TokenNs.Instance
            : Ci(ns, "type") ? TokenNs.Type
            : Ci(ns, "property") ? TokenNs.Property
            : null;
        if (declared is null) { error = UnknownTokenMessage(raw); return false; }
        var resolvedNs = declared.Value;

        // '@' marks the leaf as an explicit builtin: [instance.@uri], [property.@name], [type.@label].
        var sigil = leaf.Length > 0 && leaf[0] == '@';
        // Whitespace after the sigil is allowed: "[instance.@ uri]" selects the uri builtin.
        var name = sigil ? leaf[1..].TrimStart() : leaf;

        var builtin = Ci(name, "uri") ? Builtin.Uri
            : Ci(name, "name") ? Builtin.Name
            : Ci(name, "label") ? Builtin.Label
            : Builtin.None;
        if (builtin != Builtin.None)
        {
            // Field is ignored for non-subscription tokens. Leaf keeps the name without the sigil.
            token = new Token(trimmed, resolvedNs, TokenShape.Builtin, builtin, SubscriptionField.Branch, sigil, name);
            error = null;
            return true;
        }

        // A sigil followed by anything other than uri, name or label is an error, never a property
        // path.
        if (sigil)
        {
            error = $"Egress destination token '[{raw}]': '@' selects a builtin; {name} is not one (uri, name, label).";
            return false;
        }

        // Only the instance namespace accepts property names. Under type and property, a
        // non-builtin leaf is rejected.
        if (resolvedNs != TokenNs.Instance)
        {
            error = $"Egress destination token '[{raw}]' names '{name}', but '{ns}.' only has the builtin " +
                    "leaves uri, name and label.";
            return false;
        }

        if (!IsPropertyPath(name)) { error = UnknownTokenMessage(raw); return false; }

        // [instance.<property>] / [instance.<compound>.<leaf>]: the leaf names a declared property or compound
        // leaf and the instance metadata supplies its value at resolve time.
        token = new Token(trimmed, resolvedNs, TokenShape.Property, Builtin.None, SubscriptionField.Branch,
            Sigil: false, name);
        error = null;
        return true;
    }

    /// <summary>
    /// A leaf is a non-empty run of dot-separated segments, each containing no whitespace, <c>@</c>, <c>[</c>
    /// or <c>]</c>. That keeps malformed tokens distinct from names the instance metadata may legitimately export.
    /// </summary>
    private static bool IsPropertyPath(string path)
    {
        if (path.Length == 0) return false;

        var segmentStart = 0;
        // The loop runs one past the end so the last segment is closed too. "a.b" passes, while
        // "a..b", ".a" and "a." fail on an empty segment.
        for (var i = 0; i <= path.Length; i++)
        {
            if (i == path.Length || path[i] == '.')
            {
                if (i == segmentStart) return false; // empty segment: trailing dot or a '..'
                segmentStart = i + 1;
                continue;
            }

            if (char.IsWhiteSpace(path[i]) || path[i] is '@' or '[' or ']') return false;
        }

        return true;
    }

    private static bool TryValue(Token token, string instanceUri,
        EgressSubscription subscription, IEgressMetadata? metadata, out string value)
    {
        value = string.Empty;

        switch (token.Shape)
        {
            case TokenShape.Subscription:
                value = token.Field switch
                {
                    SubscriptionField.Branch => subscription.Branch,
                    SubscriptionField.Domain => subscription.Domain,
                    _ => subscription.Name
                };
                return true;

            case TokenShape.Property:
                // A property token misses when there is no metadata or instance URI. There is no
                // builtin to fall back to.
                return metadata is not null && instanceUri is not null &&
                       Accept(metadata.InstanceProperty(instanceUri, token.Leaf), out value);

            case TokenShape.Builtin:
                // A bare '[instance.name]' reads the declared property 'name' and only falls back to the URI's last
                // segment when the instance declares none.
                if (token.Ns == TokenNs.Instance && !token.Sigil && metadata is not null && instanceUri is not null)
                {
                    var fromProperty = metadata.InstanceProperty(instanceUri, token.Leaf);
                    // Any status other than Resolved or Unavailable falls through to the builtin.
                    // An Unavailable lookup fails the token instead, so the builtin does not stand
                    // in for metadata that could not be read.
                    if (fromProperty.Status == MetadataLookupStatus.Resolved) return Accept(fromProperty, out value);
                    if (fromProperty.Status == MetadataLookupStatus.Unavailable) return false;
                }

                return BuiltinValue(token, instanceUri, subscription, metadata, out value);
        }

        return false;
    }

    private static bool BuiltinValue(Token token, string? instanceUri,
        EgressSubscription subscription, IEgressMetadata? metadata, out string value)
    {
        // The type and property namespaces read their URIs from the subscription, never from the
        // instance.
        var uri = token.Ns switch
        {
            TokenNs.Instance => instanceUri,
            TokenNs.Type => subscription.TypeUri,
            _ => subscription.PropertyUri
        };

        switch (token.Builtin)
        {
            case Builtin.Uri:
                // A missing URI gives an empty value that still counts as resolved.
                value = uri ?? string.Empty;
                return true;

            case Builtin.Name:
                // Name also resolves even when the URI is missing, and yields empty.
                value = LocalName(uri);
                return true;

            default:
                value = string.Empty;
                // A label needs both a metadata source and a URI. Without either the token misses.
                if (metadata is null || uri is null) return false;

                var label = token.Ns switch
                {
                    TokenNs.Instance => metadata.InstanceLabel(uri),
                    TokenNs.Type => metadata.TypeLabel(uri),
                    _ => metadata.PropertyLabel(uri)
                };
                return Accept(label, out value);
        }
    }

    /// <summary>A resolved lookup is a value of any kind, even an empty one; only the other two statuses are a miss.</summary>
    private static bool Accept(MetadataLookup lookup, out string value)
    {
        // A null value becomes empty, so a resolved but empty lookup still yields a usable string.
        value = lookup.Value ?? string.Empty;
        return lookup.Status == MetadataLookupStatus.Resolved;
    }

    private static string LeafList(EgressTypeDeclaration type, string root)
    {
        var prefix = root + ".";
        // Leaves are listed in dictionary order, without the "root." prefix. For root "Address"
        // with key "Address.City", the entry is "City".
        return string.Join(", ", type.LeavesByPath.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => k[prefix.Length..]));
    }

    private static bool Ci(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static void AppendLiteral(System.Text.StringBuilder sb, string template, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            sb.Append(template[i]);
            // Inside a literal run, "]]" becomes one ']', and a lone ']' is copied as is. For
            // example, "a]]b" gives "a]b" and "a]b" stays "a]b". The check stops at `to`, so a
            // pair is never split across a token boundary.
            if (template[i] == ']' && i + 1 < to && template[i + 1] == ']') i++;
        }
    }

    private static string UnknownTokenMessage(string token)
        => "Unknown egress destination token '[" + token + "]'.";

    private static string LocalName(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return string.Empty;
        var hash = uri.LastIndexOfAny(new[] { '#', '/', ':' });
        // Returns the text after the last '#', '/' or ':'. For example, "a:b:c" gives "c". A URI
        // with none of these, or ending in one, is returned whole, so "abc:" stays "abc:".
        return hash < 0 || hash >= uri.Length - 1 ? uri : uri[(hash + 1)..];
    }
}
