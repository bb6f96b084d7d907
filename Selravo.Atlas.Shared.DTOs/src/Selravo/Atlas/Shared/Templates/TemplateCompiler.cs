using System.Text;
using System.Text.RegularExpressions;

namespace Selravo.Atlas.Shared.Templates;

/// <summary>
/// Compiles binding-path templates written in the lightweight <c>[Name:type]</c> syntax, e.g.
/// <c>Inst/Measures/7/[TagId:int]</c> or <c>Inst/Dataset/[Tag:path]</c>, into anchored regexes
/// with one named group per placeholder. Literal text is matched as written (case-sensitive); a
/// <c>path</c> placeholder matches across slashes and must come last.
/// </summary>
public static class TemplateCompiler
{
    /// <summary>Matches one placeholder, <c>[Name:type]</c>.</summary>
    private static readonly Regex PlaceholderRegex =
        new(@"\[(?<name>[A-Za-z_][A-Za-z0-9_]*):(?<type>[A-Za-z]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Compiles the template into an anchored regex. Unknown type tags, a placeholder name used
    /// twice and a path placeholder followed by more text throw <see cref="ArgumentException"/>.
    /// </summary>
    public static Regex Compile(string template)
    {
        var regex = new StringBuilder("^");
        foreach (var (literal, placeholder) in Parse(template))
        {
            regex.Append(Regex.Escape(literal));
            if (placeholder is { } p)
                regex.Append("(?<").Append(p.Name).Append('>').Append(TemplateParameterTypes.MatchPattern(p.Type)).Append(')');
        }

        return new Regex(regex.Append('$').ToString(), RegexOptions.Compiled);
    }

    /// <summary>
    /// The template's placeholders in order of appearance, with their declared types.
    /// </summary>
    public static IReadOnlyList<(string Name, TemplateParameterType Type)> Placeholders(string template) =>
        Parse(template).Where(part => part.Placeholder is not null).Select(part => part.Placeholder!.Value).ToArray();

    /// <summary>
    /// Structural overlap: true when some binding path could match both templates with the
    /// placeholder types ignored, so <c>[x:int]</c> and <c>[x:string]</c> overlap. A placeholder
    /// stands for any non-empty text within one segment, a path placeholder for any non-empty
    /// rest of the path.
    /// </summary>
    public static bool Overlaps(string first, string second)
    {
        var a = Shape(first);
        var b = Shape(second);
        var seen = new HashSet<(int, int)>();
        var pending = new Stack<(int, int)>();
        pending.Push((0, 0));

        // Searches the product of the two shapes for a way to reach both ends together.
        while (pending.Count > 0)
        {
            var (i, j) = pending.Pop();
            if (!seen.Add((i, j)))
                continue;
            if (i == a.Count && j == b.Count)
                return true;

            // A repeat may match nothing more.
            if (i < a.Count && a[i].Repeat)
                pending.Push((i + 1, j));
            if (j < b.Count && b[j].Repeat)
                pending.Push((i, j + 1));

            // Both consume one common character; a repeat stays where it is. Two repeats
            // consuming together would return to this same state.
            if (i < a.Count && j < b.Count && !(a[i].Repeat && b[j].Repeat) && Intersects(a[i], b[j]))
                pending.Push((a[i].Repeat ? i : i + 1, b[j].Repeat ? j : j + 1));
        }

        return false;
    }

    /// <summary>
    /// One character class of a template's shape: a literal character, any character but '/'
    /// (Segment) or any character (Path); Repeat marks zero or more of the class.
    /// </summary>
    private readonly record struct ShapeItem(char Literal, bool Segment, bool Path, bool Repeat);

    private static List<ShapeItem> Shape(string template)
    {
        var items = new List<ShapeItem>();
        foreach (var (literal, placeholder) in Parse(template))
        {
            foreach (var c in literal)
                items.Add(new ShapeItem(c, false, false, false));

            // One or more characters: one required, then any number.
            if (placeholder is { } p)
            {
                var path = p.Type == TemplateParameterType.Path;
                items.Add(new ShapeItem('\0', !path, path, false));
                items.Add(new ShapeItem('\0', !path, path, true));
            }
        }

        return items;
    }

    private static bool Intersects(ShapeItem x, ShapeItem y)
    {
        if (!x.Segment && !x.Path && !y.Segment && !y.Path)
            return x.Literal == y.Literal;
        if (!x.Segment && !x.Path)
            return y.Path || x.Literal != '/';
        if (!y.Segment && !y.Path)
            return x.Path || y.Literal != '/';
        return true;
    }

    /// <summary>
    /// Splits the template into literal runs, each followed by the placeholder after it (none
    /// after the last run).
    /// </summary>
    private static List<(string Literal, (string Name, TemplateParameterType Type)? Placeholder)> Parse(string template)
    {
        ArgumentNullException.ThrowIfNull(template);

        var parts = new List<(string, (string, TemplateParameterType)?)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var cursor = 0;
        foreach (Match match in PlaceholderRegex.Matches(template))
        {
            var name = match.Groups["name"].Value;
            var tag = match.Groups["type"].Value;
            if (!names.Add(name))
                throw new ArgumentException($"Template '{template}' uses placeholder '[{name}]' more than once.");
            if (!TemplateParameterTypes.TryParse(tag, out var type))
                throw new ArgumentException($"Template '{template}' placeholder '{name}' has unknown type tag '{tag}'.");

            parts.Add((template[cursor..match.Index], (name, type)));
            cursor = match.Index + match.Length;
        }

        // A path placeholder matches the rest of the path, so nothing may follow it.
        var path = parts.FindIndex(part => part.Item2 is { Item2: TemplateParameterType.Path });
        if (path >= 0 && (path != parts.Count - 1 || cursor != template.Length))
            throw new ArgumentException($"Template '{template}' has text after its path placeholder; a path must come last.");

        parts.Add((template[cursor..], null));
        return parts;
    }
}
