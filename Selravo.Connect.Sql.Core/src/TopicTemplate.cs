using System.Collections.ObjectModel;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Name is both the regex group name and the bind name after an "@" prefix.
/// </summary>
internal sealed record TopicTemplateParameter(string Name, TemplateParameterType Type);

/// <summary>
/// A compiled SQL query template: turns a topic path at a matching inner node (e.g.
/// <c>StoreData/Customers/42</c>) into a rewritten query (see <see cref="SqlQueryComposer"/>) and
/// its parameter bag.
///
/// Authoring — the config key selects the binding path; <c>[Name]</c> placeholders become path
/// parameters, declared in a <c>Parameters</c> dictionary mirroring the binding-path template:
/// <code>
/// "Queries": {
///   "Customers/[CustomerId]": {
///     "Sql": "SELECT * FROM Customers WHERE Id = @CustomerId",
///     "Parameters": { "CustomerId": "int" }
///   },
///   "Files/[path]": { ... "Parameters": { "path": "path" } }
/// }
/// </code>
/// A placeholder of the <c>path</c> type must be the last placeholder; it matches
/// the rest of the path across slashes. Matching is compiled into a single anchored
/// <see cref="Regex"/> at construction.
/// </summary>
internal sealed record TopicTemplate(
    string TopicKey,
    string WireForm,
    Regex MatchRegex,
    IReadOnlyList<TopicTemplateParameter> Parameters,
    string Sql,
    bool RecompileOnPushdown)
{
    /// <summary>Matches placeholder segments in a topic key — <c>[Name]</c>.</summary>
    private static readonly Regex KeyPlaceholder =
        new(@"\[(?<name>[A-Za-z_][A-Za-z0-9_]*)\]", RegexOptions.Compiled);

    /// <summary>
    /// Tests a topic path (<c>StoreData/Customers/42</c>) against the template, extracting
    /// the placeholder parameters on a hit.
    /// </summary>
    /// <param name="topicPath">Full path including the instance id prefix.</param>
    /// <param name="dialect">Dialect that builds the composed bind parameters (the
    /// <see cref="ISqlDialect.CreateTemplateParameter"/> factory).</param>
    /// <param name="sqlParameters">Composed bind parameters on a match (empty on a miss).</param>
    public bool TryMatch(string topicPath, ISqlDialect dialect, out IReadOnlyList<DbParameter> sqlParameters)
    {
        // The regex is anchored at both ends, so only a whole-path match counts.
        var match = MatchRegex.Match(topicPath);
        if (!match.Success)
        {
            sqlParameters = Array.Empty<DbParameter>();
            return false;
        }
        var list = new List<DbParameter>(Parameters.Count);
        foreach (var p in Parameters)
        {
            // Every parameter has a named group in the regex, so after a successful match each
            // group has captured a value.
            var group = match.Groups[p.Name];
            var sqlValue = group.Value;
            // Conversion of the captured text to the typed value is left to the dialect; the "@"
            // prefix must match the placeholder names used in the SQL body.
            list.Add(dialect.CreateTemplateParameter("@" + p.Name, p.Type, sqlValue));
        }
        sqlParameters = list;
        return true;
    }

    /// <summary>
    /// Compiles a template from a config key + parameter types + SQL body. The key carries the
    /// placeholders: literal text is escaped, each <c>[Name]</c> becomes a named capture group whose
    /// inner regex comes from the declared type, and a placeholder of the <c>path</c> type
    /// captures across slashes (it must be the key's last placeholder). Duplicate placeholder names,
    /// unknown type tags and declared parameters with no placeholder are configuration errors.
    /// </summary>
    public static TopicTemplate Compile(
        string topicKey,
        IReadOnlyDictionary<string, string>? configParams,
        string sql,
        bool recompileOnPushdown)
    {
        ArgumentNullException.ThrowIfNull(topicKey);
        ArgumentNullException.ThrowIfNull(sql);
        // A missing Parameters entry behaves as empty, so any key with a placeholder then fails on
        // an unknown type tag.
        configParams ??= ReadOnlyDictionary<string, string>.Empty;

        var parameters = new List<TopicTemplateParameter>();
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        var regex = new StringBuilder("^");
        var wire = new StringBuilder();

        var cursor = 0;
        // Placeholder names start with a letter or underscore, which also makes them valid regex
        // group names.
        foreach (Match placeholder in KeyPlaceholder.Matches(topicKey))
        {
            var literal = topicKey[cursor..placeholder.Index];
            // Literal text is escaped so characters such as '.' or '+' in topic keys match only
            // themselves.
            regex.Append(Regex.Escape(literal));
            wire.Append(literal);

            var name = placeholder.Groups["name"].Value;
            if (!seenNames.Add(name))
                throw new ArgumentException($"Topic template '{topicKey}' uses placeholder '[{name}]' more than once.");

            // Parameters is the declaration source for the placeholder's type tag.
            string? typeSpec = null;
            // Lookup is ordinal and case-sensitive even if the dictionary has its own comparer.
            foreach (var kv in configParams)
                if (string.Equals(kv.Key, name, StringComparison.Ordinal)) { typeSpec = kv.Value; break; }
            if (!TemplateParameterTypes.TryParse(typeSpec, out var type))
                throw new ArgumentException($"Topic template '{topicKey}' parameter '{name}' has unknown type tag '{typeSpec}'.");

            parameters.Add(new(name, type));
            regex.Append("(?<").Append(name).Append('>').Append(TemplateParameterTypes.MatchPattern(type)).Append(')');
            // Wire form example: "Customers/[CustomerId]" with int becomes
            // "Customers/[CustomerId:int]".
            wire.Append('[').Append(name).Append(':').Append(type.ToString().ToLowerInvariant()).Append(']');
            cursor = placeholder.Index + placeholder.Length;

            // Checked after cursor advances, so a path placeholder with any trailing text, even a
            // slash, is rejected.
            if (type == TemplateParameterType.Path && cursor != topicKey.Length)
                throw new ArgumentException($"Topic template '{topicKey}' parameter '{name}' is a path, which matches the rest " +
                    "of the path, so it must be the last thing in the topic key.");
        }
        var tail = topicKey[cursor..];
        regex.Append(Regex.Escape(tail)).Append('$');
        wire.Append(tail);

        // Catches declared parameters that no placeholder uses, which the loop above cannot see.
        foreach (var name in configParams.Keys)
            if (!seenNames.Contains(name))
                throw new ArgumentException(
                    $"Topic template '{topicKey}' declares Parameters entry '{name}' " +
                    $"but no placeholder '[{name}]' appears in the topic key. Likely a typo.");

        return new TopicTemplate(
            topicKey,
            wire.ToString(),
            new Regex(regex.ToString(), RegexOptions.Compiled),
            parameters,
            sql,
            recompileOnPushdown);
    }
}
