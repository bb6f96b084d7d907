namespace Selravo.Historian.PGWire.Query;

internal sealed class ParsedQuery
{
    internal string? TableName { get; set; }
    internal Dictionary<string, string?> Equalities { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<string> TagList { get; } = new();
    internal DateTime? Start { get; set; }
    internal DateTime? End { get; set; }
    internal string? OrderBy { get; set; }
    internal bool OrderByDesc { get; set; }
    internal int? Limit { get; set; }
    // the select list: COUNT(*) [AS alias], a column list (name, optional alias),
    // SELECT * (an empty item list), or UnsupportedSelect for anything else
    internal bool CountStar { get; set; }
    internal string? CountAlias { get; set; }
    internal List<(string Column, string? Alias)> SelectItems { get; } = new();
    internal string? UnsupportedSelect { get; set; }
    internal string? UnsupportedWhere { get; set; }
    internal string? UnsupportedStatement { get; set; }
    internal bool StartExclusive { get; set; }
    internal int? Offset { get; set; }
}
