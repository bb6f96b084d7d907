using System.Text.RegularExpressions;

namespace Selravo.Historian.Services;

public partial class Historian
{
    // matches a table reference with an optional (quoted) schema prefix and an optional alias, with or without AS
    [GeneratedRegex(@"^(?:""?\w+""?\.)?""?(\w+)""?(?:\s+(?:AS\s+)?""?(\w+)""?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex TableAliasRegex();
}
