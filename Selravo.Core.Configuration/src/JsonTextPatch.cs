using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration;

/// <summary>
/// Sets one value in a JSON document by editing its text, so every other byte — comments, layout,
/// key order — stays as the operator wrote it.
/// </summary>
public static class JsonTextPatch
{
    static readonly JsonReaderOptions ReaderOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    static readonly JsonSerializerOptions ValueOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The document with the member at <paramref name="path"/> set to <paramref name="value"/>. Keys
    /// match exactly, else ignoring case. An existing value is replaced in place; a missing member is
    /// added as the first member of its object, and missing objects on the way are added with it.
    /// </summary>
    /// <exception cref="JsonException">The text is not JSON.</exception>
    /// <exception cref="InvalidOperationException">
    /// The root, or a member on the way to the value, is not an object.
    /// </exception>
    public static string SetValue(string json, IReadOnlyList<string> path, JsonNode? value)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(path);
        if (path.Count == 0)
            throw new ArgumentException("The path names no member.", nameof(path));

        var bytes = Encoding.UTF8.GetBytes(json);
        var valueText = value?.ToJsonString(ValueOptions) ?? "null";
        var scope = ScanObject(bytes, 0, bytes.Length, "the document root");

        for (var i = 0; i < path.Count; i++)
        {
            var member = Find(scope, path[i]);
            var last = i == path.Count - 1;

            if (member is null)
            {
                // The rest of the path is built as nested objects around the value.
                var inserted = valueText;
                for (var j = path.Count - 1; j > i; j--)
                    inserted = $"{{{Name(path[j])}: {inserted}}}";
                return Insert(json, bytes, scope, $"{Name(path[i])}: {inserted}");
            }

            if (last)
                return Splice(bytes, member.Value.ValueStart, member.Value.ValueEnd, valueText);

            scope = ScanObject(bytes, member.Value.ValueStart, member.Value.ValueEnd - member.Value.ValueStart,
                $"'{string.Join(':', path.Take(i + 1))}'");
        }

        throw new UnreachableException();
    }

    /// <summary>One member of an object: where its name starts and where its value lies.</summary>
    readonly record struct Member(string Name, int NameStart, int ValueStart, int ValueEnd);

    /// <summary>An object of the document: its opening brace and its members, in order.</summary>
    sealed record ObjectScope(int Open, List<Member> Members);

    static ObjectScope ScanObject(byte[] bytes, int offset, int length, string what)
    {
        var reader = new Utf8JsonReader(bytes.AsSpan(offset, length), ReaderOptions);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new InvalidOperationException($"{what} is not a JSON object, so it has no member to set.");

        var open = offset + (int)reader.TokenStartIndex;
        var members = new List<Member>();
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var name = reader.GetString()!;
            var nameStart = offset + (int)reader.TokenStartIndex;
            reader.Read();
            var valueStart = offset + (int)reader.TokenStartIndex;
            reader.Skip();
            members.Add(new Member(name, nameStart, valueStart, offset + (int)reader.BytesConsumed));
        }

        return new ObjectScope(open, members);
    }

    static Member? Find(ObjectScope scope, string key)
    {
        foreach (var member in scope.Members)
            if (string.Equals(member.Name, key, StringComparison.Ordinal))
                return member;
        foreach (var member in scope.Members)
            if (string.Equals(member.Name, key, StringComparison.OrdinalIgnoreCase))
                return member;
        return null;
    }

    /// <summary>Adds <paramref name="memberText"/> as the first member, indented like the member it goes before.</summary>
    static string Insert(string json, byte[] bytes, ObjectScope scope, string memberText)
    {
        var at = scope.Open + 1;
        if (scope.Members.Count == 0)
            return Splice(bytes, at, at, memberText);

        var first = scope.Members[0].NameStart;
        var gap = Encoding.UTF8.GetString(bytes, at, first - at);
        var lineStart = gap.LastIndexOf('\n');
        string text;
        if (lineStart < 0)
        {
            text = " " + memberText + ",";
        }
        else
        {
            var indent = gap[(lineStart + 1)..];
            if (indent.Any(c => !char.IsWhiteSpace(c)))
                indent = string.Empty;
            var newline = json.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            text = newline + indent + memberText + ",";
        }

        return Splice(bytes, at, at, text);
    }

    static string Splice(byte[] bytes, int start, int end, string replacement)
        => Encoding.UTF8.GetString(bytes, 0, start) + replacement + Encoding.UTF8.GetString(bytes, end, bytes.Length - end);

    static string Name(string key) => JsonSerializer.Serialize(key, ValueOptions);
}
