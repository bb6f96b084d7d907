/*
 * Evaluates query conditions against values taken from string-keyed dictionaries. Compare
 * dispatches on the value's runtime type to a numeric, date, boolean or string comparison. Each of
 * these parses the operand text itself and answers false when parsing fails. StringMatch handles
 * unquoted wildcard text and quoted exact text. The lookup helpers try the dictionary's own
 * comparer first and then fall back to a case-insensitive scan of the keys.
 */
using System.Globalization;
using Selravo.Core.Query.Parsing;

namespace Selravo.Core.Query.Execution;

/// <summary>
/// Compares dictionary values in queries with intelligent type handling.
/// </summary>
internal static class DictionaryValueComparer
{
    /// <summary>
    /// Compares a value object using comparison operators.
    /// </summary>
    public static bool Compare(object? value, string operand, ComparisonOperator op)
    {
        // A missing value fails every operator, NotEqual included.
        if (value == null)
            return false;
        
        // Every integral and floating type is widened to double, decimal by explicit cast, so one
        // numeric routine serves them all. Any type not listed here falls through to a
        // case-insensitive comparison of its ToString text.
        return value switch
        {
            int i => CompareNumeric(i, operand, op),
            long l => CompareNumeric(l, operand, op),
            float f => CompareNumeric(f, operand, op),
            double d => CompareNumeric(d, operand, op),
            decimal dec => CompareNumeric((double)dec, operand, op),
            short s => CompareNumeric(s, operand, op),
            ushort us => CompareNumeric(us, operand, op),
            byte b => CompareNumeric(b, operand, op),
            sbyte sb => CompareNumeric(sb, operand, op),
            uint ui => CompareNumeric(ui, operand, op),
            ulong ul => CompareNumeric(ul, operand, op),
            DateTime dt => CompareDateTime(dt, operand, op),
            bool b => CompareBool(b, operand, op),
            _ => CompareString(value.ToString(), operand, op)
        };
    }
    
    /// <summary>
    /// Tests a value object against a wildcard string pattern.
    /// </summary>
    public static bool StringMatch(object? value, string pattern, bool isQuoted)
    {
        if (value == null)
            return false;
        
        var str = value.ToString();
        if (str == null)
            return false;
        
        // A quoted pattern ignores asterisks entirely, so "Pump 1" in quotes matches only a value
        // equal to it apart from case.
        if (isQuoted)
        {
            // Exact match (case-insensitive)
            return string.Equals(str, pattern, StringComparison.OrdinalIgnoreCase);
        }
        
        // Wildcard matching
        bool startsWithStar = pattern.StartsWith('*');
        bool endsWithStar = pattern.EndsWith('*');
        // Trim removes every leading and trailing asterisk, while an asterisk inside the pattern
        // stays and is matched literally.
        var cleanPattern = pattern.Trim('*');
        
        // For example, "pump*" becomes StartsWith("pump") and "*pump" becomes EndsWith("pump").
        if (startsWithStar && endsWithStar)
            return str.Contains(cleanPattern, StringComparison.OrdinalIgnoreCase);
        if (startsWithStar)
            return str.EndsWith(cleanPattern, StringComparison.OrdinalIgnoreCase);
        if (endsWithStar)
            return str.StartsWith(cleanPattern, StringComparison.OrdinalIgnoreCase);
        
        // With no asterisk at either end, an unquoted pattern is still a substring test, so pump
        // matches "Main Pump 2".
        return str.Contains(cleanPattern, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Checks if a dictionary contains a key (case-insensitive).
    /// </summary>
    public static bool ContainsKeyIgnoreCase<TValue>(IDictionary<string, TValue> dict, string key)
    {
        // The dictionary's own comparer is tried first, and the linear scan over keys below runs
        // only when that fails, so a miss costs one pass over every key.
        if (dict.ContainsKey(key))
            return true;
        
        // Case-insensitive check for Dictionary<string, T>
        foreach (var dictKey in dict.Keys)
        {
            if (string.Equals(dictKey, key, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Gets a value from a dictionary by key (case-insensitive), returns boxed value.
    /// </summary>
    public static object? GetValueIgnoreCase<TValue>(IDictionary<string, TValue> dict, string key)
    {
        if (dict.TryGetValue(key, out var value))
            return value;
        
        // Case-insensitive lookup for Dictionary<string, T>
        foreach (var kvp in dict)
        {
            // When several keys differ only by case, the first one in enumeration order wins.
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        }
        
        // A stored null and an absent key both give null here; TryGetValueIgnoreCase tells the two
        // apart.
        return null;
    }
    
    /// <summary>
    /// Tries to get a value from a dictionary by key (case-insensitive).
    /// </summary>
    public static bool TryGetValueIgnoreCase<TValue>(IDictionary<string, TValue> dict, string key, out TValue? value)
    {
        if (dict.TryGetValue(key, out value))
            return true;
        
        // Case-insensitive lookup for Dictionary<string, T>
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = kvp.Value;
                return true;
            }
        }
        
        value = default;
        return false;
    }
    
    private static bool CompareNumeric(double value, string operand, ComparisonOperator op)
    {
        // The operand is parsed with the invariant culture and any number style, so "1,000" and
        // "1e3" both read as 1000, and unparseable text makes every operator false. For example,
        // value 150 with operand "100" and GreaterThan gives true.
        if (!double.TryParse(operand, NumberStyles.Any, CultureInfo.InvariantCulture, out var target))
            return false;
        
        return op switch
        {
            ComparisonOperator.Equal => value == target,
            ComparisonOperator.NotEqual => value != target,
            ComparisonOperator.GreaterThan => value > target,
            ComparisonOperator.GreaterThanOrEqual => value >= target,
            ComparisonOperator.LessThan => value < target,
            ComparisonOperator.LessThanOrEqual => value <= target,
            _ => false
        };
    }
    
    private static bool CompareDateTime(DateTime value, string operand, ComparisonOperator op)
    {
        if (!DateTime.TryParse(operand, CultureInfo.InvariantCulture, DateTimeStyles.None, out var target))
            return false;
        
        // DateTime.Compare looks only at ticks, so the Kind of either value does not affect the
        // result.
        var cmp = DateTime.Compare(value, target);
        return op switch
        {
            ComparisonOperator.Equal => cmp == 0,
            ComparisonOperator.NotEqual => cmp != 0,
            ComparisonOperator.GreaterThan => cmp > 0,
            ComparisonOperator.GreaterThanOrEqual => cmp >= 0,
            ComparisonOperator.LessThan => cmp < 0,
            ComparisonOperator.LessThanOrEqual => cmp <= 0,
            _ => false
        };
    }
    
    private static bool CompareBool(bool value, string operand, ComparisonOperator op)
    {
        // bool.TryParse accepts "true" or "false" in any letter case; any other text fails both
        // operators.
        if (!bool.TryParse(operand, out var target))
            return false;
        
        // Ordering operators have no meaning for booleans and give false.
        return op switch
        {
            ComparisonOperator.Equal => value == target,
            ComparisonOperator.NotEqual => value != target,
            _ => false
        };
    }
    
    private static bool CompareString(string? value, string operand, ComparisonOperator op)
    {
        if (value == null)
            return false;
        
        // The comparison is ordinal and ignores case, so "pump" equals "PUMP", and "b" is greater
        // than "A" because both sides are compared in upper case.
        var cmp = string.Compare(value, operand, StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            ComparisonOperator.Equal => cmp == 0,
            ComparisonOperator.NotEqual => cmp != 0,
            ComparisonOperator.GreaterThan => cmp > 0,
            ComparisonOperator.GreaterThanOrEqual => cmp >= 0,
            ComparisonOperator.LessThan => cmp < 0,
            ComparisonOperator.LessThanOrEqual => cmp <= 0,
            _ => false
        };
    }
}
