using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Selravo.Core.Query.Metadata;
using Selravo.Core.Query.Parsing;

namespace Selravo.Core.Query.Execution;

/// <summary>
/// Builds LINQ expression trees from parsed query ASTs.
/// </summary>
public sealed class QueryExpressionBuilder<T>
{
    private readonly QueryTypeMetadata<T> _metadata;
    private readonly ParameterExpression _parameter;

    public QueryExpressionBuilder(QueryTypeMetadata<T> metadata)
    {
        _metadata = metadata;
        _parameter = Expression.Parameter(typeof(T), "item");
    }

    /// <summary>
    /// Builds an expression tree from a QueryNode.
    /// </summary>
    public Expression<Func<T, bool>> Build(QueryNode node)
    {
        var body = Visit(node);
        return Expression.Lambda<Func<T, bool>>(body, _parameter);
    }

    /// <summary>
    /// Visits a query node and returns the corresponding expression.
    /// </summary>
    private Expression Visit(QueryNode node)
    {
        return node switch
        {
            BinaryOpNode binaryOp => VisitBinary(binaryOp),
            UnaryOpNode unaryOp => VisitUnary(unaryOp),
            FieldQueryNode fieldQuery => VisitFieldQuery(fieldQuery),
            FreeTextNode freeText => VisitFreeText(freeText),
            InListNode inList => VisitInList(inList),
            _ => throw new QueryFilterException($"Unknown node type: {node.GetType().Name}")
        };
    }

    /// <summary>
    /// Handles AND/OR binary operators.
    /// </summary>
    private Expression VisitBinary(BinaryOpNode node)
    {
        var left = Visit(node.Left);
        var right = Visit(node.Right);

        return node.Operator switch
        {
            BinaryOperator.And => Expression.AndAlso(left, right),
            BinaryOperator.Or => Expression.OrElse(left, right),
            _ => throw new QueryFilterException($"Unknown binary operator: {node.Operator}")
        };
    }

    /// <summary>
    /// Handles NOT unary operator.
    /// </summary>
    private Expression VisitUnary(UnaryOpNode node)
    {
        var operand = Visit(node.Operand);

        return node.Operator switch
        {
            UnaryOperator.Not => Expression.Not(operand),
            _ => throw new QueryFilterException($"Unknown unary operator: {node.Operator}")
        };
    }

    /// <summary>
    /// Handles field:value comparisons.
    /// </summary>
    private Expression VisitFieldQuery(FieldQueryNode node)
    {
        // Validate field exists
        var field = _metadata.GetField(node.FieldName);
        if (field == null)
        {
            throw new QueryFilterException($"Unknown field: '{node.FieldName}'", node.FieldName);
        }

        // Get property access expression
        var propertyAccess = Expression.Property(_parameter, field.PropertyName);

        // Handle dictionary field access
        if (node.DictionaryKey != null)
        {
            if (!field.IsDictionary)
            {
                throw new QueryFilterException($"Field '{node.FieldName}' is not a dictionary", node.FieldName);
            }

            // HasValue on dictionary = ContainsKey check
            if (node.Operator == ComparisonOperator.HasValue)
            {
                return BuildDictionaryContainsKey(
                    Expression.Property(_parameter, field.PropertyName),
                    field,
                    node.DictionaryKey);
            }

            // For dictionary access with other operators, get the value as object
            // and compare. The builder will handle null checks.
            var valueAccess = BuildDictionaryAccessAsObject(propertyAccess, field, node.DictionaryKey);
            return BuildDictionaryComparison(valueAccess, node);
        }

        // Check if field itself is a dictionary (field: without path = any value matches)
        if (field.IsDictionary)
        {
            // In dictionary context, field:<value> means "any value matches"
            return BuildDictionaryAnyValueMatch(propertyAccess, field, node);
        }

        // Build comparison based on operator
        return node.Operator switch
        {
            ComparisonOperator.Equal => BuildEqualityExpression(propertyAccess, node, field),
            ComparisonOperator.NotEqual => Expression.Not(BuildEqualityExpression(propertyAccess, node, field)),
            ComparisonOperator.Contains => BuildContainsExpression(propertyAccess, node.WildcardPattern!, field),
            ComparisonOperator.GreaterThan => BuildComparisonExpression(propertyAccess, node.Value, field, ExpressionType.GreaterThan),
            ComparisonOperator.GreaterThanOrEqual => BuildComparisonExpression(propertyAccess, node.Value, field, ExpressionType.GreaterThanOrEqual),
            ComparisonOperator.LessThan => BuildComparisonExpression(propertyAccess, node.Value, field, ExpressionType.LessThan),
            ComparisonOperator.LessThanOrEqual => BuildComparisonExpression(propertyAccess, node.Value, field, ExpressionType.LessThanOrEqual),
            ComparisonOperator.IsNull => BuildIsNullExpression(propertyAccess, field),
            ComparisonOperator.IsNotNull => Expression.Not(BuildIsNullExpression(propertyAccess, field)),
            ComparisonOperator.IsEmpty => BuildIsEmptyExpression(propertyAccess, field),
            ComparisonOperator.IsNotEmpty => Expression.Not(BuildIsEmptyExpression(propertyAccess, field)),
            ComparisonOperator.HasValue => BuildHasValueExpression(propertyAccess, field),
            _ => throw new QueryFilterException($"Unknown comparison operator: {node.Operator}")
        };
    }

    /// <summary>
    /// Handles free text search across searchable fields.
    /// </summary>
    private Expression VisitFreeText(FreeTextNode node)
    {
        var searchableFields = _metadata.ContainsSearchableFields;
        // Free text with no searchable fields is reported as an error instead of matching nothing,
        // so the user is told to use field:value syntax.
        if (searchableFields.Count == 0)
        {
            throw new QueryFilterException("No fields are marked for free text search. Use field:value syntax instead.");
        }

        Expression? combined = null;
        foreach (var field in searchableFields)
        {
            var propertyAccess = Expression.Property(_parameter, field.PropertyName);
            // Every searchable field is converted to string and ORed with the others. A record
            // matches if any one of its fields contains the term, ignoring case.
            var containsExpr = node.HasWildcard
                ? BuildContainsExpression(propertyAccess, node.Term, field)
                : BuildStringContainsExpression(
                    propertyAccess.Type == typeof(string) ? propertyAccess : BuildToStringExpression(propertyAccess),
                    node.Term);

            combined = combined == null ? containsExpr : Expression.OrElse(combined, containsExpr);
        }

        // The list was checked for being non-empty above, so this fallback only guards the type of
        // combined.
        return combined ?? Expression.Constant(false);
    }

    /// <summary>
    /// Handles IN list comparisons: field:(value1,value2,value3)
    /// </summary>
    private Expression VisitInList(InListNode node)
    {
        var field = _metadata.GetField(node.FieldName);
        if (field == null)
        {
            throw new QueryFilterException($"Unknown field: '{node.FieldName}'", node.FieldName);
        }

        var propertyAccess = Expression.Property(_parameter, field.PropertyName);

        // With a dictionary key, each value is compared with the value under that key, the same
        // way "field[key]=value" compares it.
        Expression? keyValueAccess = null;
        if (node.DictionaryKey != null)
        {
            if (!field.IsDictionary)
            {
                throw new QueryFilterException($"Field '{node.FieldName}' is not a dictionary", node.FieldName);
            }

            keyValueAccess = BuildDictionaryAccessAsObject(propertyAccess, field, node.DictionaryKey);
        }

        // Build OR expression for all values
        Expression? combined = null;
        foreach (var value in node.Values)
        {
            if (keyValueAccess != null)
            {
                var keyComparison = Expression.Call(
                    typeof(DictionaryValueComparer).GetMethod(nameof(DictionaryValueComparer.Compare))!,
                    keyValueAccess,
                    Expression.Constant(value.ToString()),
                    Expression.Constant(ComparisonOperator.Equal));
                combined = combined == null ? keyComparison : Expression.OrElse(combined, keyComparison);
                continue;
            }

            var converted = ConvertValue(value, field.PropertyType, field);
            var constant = Expression.Constant(converted, field.PropertyType);
            // Unlike ':' on a string field, IN-list matching is exact and case-sensitive, because
            // it uses plain Expression.Equal rather than the case-insensitive string helpers.
            var comparison = Expression.Equal(propertyAccess, constant);

            combined = combined == null ? comparison : Expression.OrElse(combined, comparison);
        }

        return combined ?? Expression.Constant(false);
    }

    /// <summary>
    /// Builds equality comparison expression.
    /// </summary>
    private Expression BuildEqualityExpression(Expression propertyAccess, FieldQueryNode node, QueryFieldMetadata field)
    {
        // A null value in an equality means "field is null", so field = null behaves like an IS
        // NULL check.
        if (node.Value == null)
        {
            return BuildIsNullExpression(propertyAccess, field);
        }

        // Non-quoted colon semantics on strings: treat as substring contains match
        // e.g., severity:2 → severity.Contains("2") instead of severity.Equals("2")
        if (propertyAccess.Type == typeof(string)
            && node.UseColonSemantics
            && !node.IsQuoted
            && IsNumericType(node.Value.GetType()))
        {
            // OriginalValueString keeps the text as typed. For example, "2.50" keeps its trailing
            // zero here, while the parsed decimal's ToString could differ.
            var numericStr = node.OriginalValueString ?? node.Value.ToString()!;
            var containsPattern = $"*{numericStr}*";
            return BuildContainsExpression(propertyAccess, containsPattern, field);
        }

        // Conversion happens before the string branch so that aliases still resolve, and a numeric
        // value on a string field turns into its string form.
        var convertedValue = ConvertValue(node.Value, propertyAccess.Type, field);
        var constantExpr = Expression.Constant(convertedValue, propertyAccess.Type);

        // String equality is case-insensitive
        if (propertyAccess.Type == typeof(string))
        {
            // A null converted value becomes an empty string here. That cannot come from
            // node.Value, because null was already handled above.
            return BuildStringEqualsExpression(propertyAccess, convertedValue?.ToString() ?? "");
        }

        return Expression.Equal(propertyAccess, constantExpr);
    }

    /// <summary>
    /// Builds case-insensitive string equality expression.
    /// </summary>
    private Expression BuildStringEqualsExpression(Expression propertyAccess, string value)
    {
        var equalsMethod = typeof(string).GetMethod("Equals", [typeof(string), typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            equalsMethod,
            propertyAccess,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds string/wildcard containment expression.
    /// </summary>
    private Expression BuildContainsExpression(Expression propertyAccess, string pattern, QueryFieldMetadata field)
    {
        var hasLeadingStar = pattern.StartsWith('*');
        var hasTrailingStar = pattern.EndsWith('*');
        // Trim removes every leading and trailing star. For example, "**ab*" becomes "ab" with
        // both flags set, and "*" alone becomes an empty pattern, which Contains treats as
        // matching any non-null string.
        var cleanPattern = pattern.Trim('*');

        // Convert property to string if needed (e.g., int, DateTime, enum fields)
        if (propertyAccess.Type != typeof(string))
        {
            // Non-string fields are matched on their ToString text in the current culture. For
            // example, an int 42 matches "*4*", and an enum matches by its member name.
            propertyAccess = BuildToStringExpression(propertyAccess);
        }

        // Null check
        var nullCheck = Expression.NotEqual(propertyAccess, Expression.Constant(null, typeof(string)));

        // String contains
        Expression containsExpr;

        if (hasLeadingStar && hasTrailingStar)
        {
            // Contains: *text*
            containsExpr = BuildStringContainsExpression(propertyAccess, cleanPattern);
        }
        else if (hasLeadingStar)
        {
            // EndsWith: *text
            containsExpr = BuildStringEndsWithExpression(propertyAccess, cleanPattern);
        }
        else if (hasTrailingStar)
        {
            // StartsWith: text*
            containsExpr = BuildStringStartsWithExpression(propertyAccess, cleanPattern);
        }
        else
        {
            // No wildcard: treat as contains
            containsExpr = BuildStringContainsExpression(propertyAccess, cleanPattern);
        }

        // Free text and wildcard paths share this method, so any change to the star rules affects
        // both.
        return Expression.AndAlso(nullCheck, containsExpr);
    }

    /// <summary>
    /// Builds String.Contains(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringContainsExpression(Expression propertyAccess, string value)
    {
        var containsMethod = typeof(string).GetMethod("Contains", [typeof(string), typeof(StringComparison)])!;

        var nullCheck = Expression.NotEqual(propertyAccess, Expression.Constant(null, typeof(string)));
        var containsCall = Expression.Call(
            propertyAccess,
            containsMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );

        return Expression.AndAlso(nullCheck, containsCall);
    }

    /// <summary>
    /// Builds String.StartsWith(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringStartsWithExpression(Expression propertyAccess, string value)
    {
        var startsWithMethod = typeof(string).GetMethod("StartsWith", [typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            propertyAccess,
            startsWithMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds String.EndsWith(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringEndsWithExpression(Expression propertyAccess, string value)
    {
        var endsWithMethod = typeof(string).GetMethod("EndsWith", [typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            propertyAccess,
            endsWithMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds comparison expression (>, <, >=, <=).
    /// </summary>
    private Expression BuildComparisonExpression(Expression propertyAccess, object? value, QueryFieldMetadata field, ExpressionType comparisonType)
    {
        // Range operators need a value. A null here is a query error, not a null check.
        if (value == null)
        {
            throw new QueryFilterException($"Cannot compare field '{field.FieldName}' with null using {comparisonType}");
        }

        var convertedValue = ConvertValue(value, propertyAccess.Type, field);
        var constantExpr = Expression.Constant(convertedValue, propertyAccess.Type);

        // MakeBinary throws InvalidOperationException when the type has no such operator, for
        // example string or bool with '>'. That is turned into a query error that suggests ':'
        // instead.
        try
        {
            return Expression.MakeBinary(comparisonType, propertyAccess, constantExpr);
        }
        catch (InvalidOperationException)
        {
            throw new QueryFilterException(
                $"Cannot use '{comparisonType}' on field '{field.FieldName}' (type '{propertyAccess.Type.Name}' does not support comparison operators — use ':' for contains/equals)");
        }
    }

    /// <summary>
    /// Builds null check expression.
    /// </summary>
    private Expression BuildIsNullExpression(Expression propertyAccess, QueryFieldMetadata field)
    {
        var type = propertyAccess.Type;
        var underlyingType = Nullable.GetUnderlyingType(type);

        // Reference type or nullable value type
        if (underlyingType != null || !type.IsValueType)
        {
            return Expression.Equal(propertyAccess, Expression.Constant(null, type));
        }

        // Non-nullable value type (int, bool, etc.) - always false
        return Expression.Constant(false);
    }

    /// <summary>
    /// Builds empty check expression (null or empty collection/string).
    /// </summary>
    private Expression BuildIsEmptyExpression(Expression propertyAccess, QueryFieldMetadata field)
    {
        var type = propertyAccess.Type;

        // For strings, check null or empty
        if (type == typeof(string))
        {
            var isNullOrEmptyMethod = typeof(string).GetMethod("IsNullOrEmpty", [typeof(string)])!;
            return Expression.Call(isNullOrEmptyMethod, propertyAccess);
        }

        // For dictionaries, check null or Count == 0
        if (field.IsDictionary)
        {
            var nullCheck = Expression.Equal(propertyAccess, Expression.Constant(null, type));
            // This uses the Count on the declared field type. If that type exposes no Count
            // property, the check falls back to a null test only.
            var countProperty = type.GetProperty("Count");
            if (countProperty != null)
            {
                var countCheck = Expression.Equal(
                    Expression.Property(propertyAccess, countProperty),
                    Expression.Constant(0)
                );
                return Expression.OrElse(nullCheck, countCheck);
            }
        }

        // For other reference types, just null check
        return BuildIsNullExpression(propertyAccess, field);
    }

    /// <summary>
    /// Builds has value check (non-null).
    /// </summary>
    private Expression BuildHasValueExpression(Expression propertyAccess, QueryFieldMetadata field)
    {
        var isNullExpr = BuildIsNullExpression(propertyAccess, field);
        return Expression.Not(isNullExpr);
    }

    /// <summary>
    /// Builds dictionary access expression as object value (for non-ContainsKey operations).
    /// Returns the raw value for comparison, with appropriate key type handling.
    /// </summary>
    private Expression BuildDictionaryAccessAsObject(Expression dictionaryAccess, QueryFieldMetadata field, string key)
    {
        var dictType = dictionaryAccess.Type;
        var keyType = field.DictionaryKeyType!;
        var valueType = field.DictionaryValueType!;

        // Null check
        var nullCheck = Expression.NotEqual(dictionaryAccess, Expression.Constant(null, dictType));

        // For string keys, use case-insensitive lookup helper
        if (keyType == typeof(string))
        {
            var getValueIgnoreCaseMethod = typeof(DictionaryValueComparer)
                .GetMethod(nameof(DictionaryValueComparer.GetValueIgnoreCase))!
                .MakeGenericMethod(valueType);
            var valueExpr = Expression.Call(getValueIgnoreCaseMethod, dictionaryAccess, Expression.Constant(key));
            // If the dictionary is null, the lookup yields null instead of being called, so later
            // comparisons see a missing value. The key is matched ignoring case by the helper.
            return Expression.Condition(nullCheck, valueExpr, Expression.Constant(null, typeof(object)));
        }

        // For non-string keys, use ContainsKey + indexer with conversion
        var keyExpr = Expression.Constant(ConvertValue(key, keyType, null), keyType);

        var containsKeyMethod = dictType.GetMethod("ContainsKey")!;
        var containsKeyCall = Expression.Call(dictionaryAccess, containsKeyMethod, keyExpr);
        // ContainsKey is tested before the indexer because the indexer throws on a missing key. A
        // missing key or a null dictionary produces null.
        var safeAccess = Expression.AndAlso(nullCheck, containsKeyCall);

        var indexerProperty = dictType.GetProperty("Item")!;
        var indexExpression = Expression.Property(dictionaryAccess, indexerProperty, keyExpr);
        // Value-type results are boxed so that both branches of the condition have type object.
        Expression valueObj = indexExpression.Type == typeof(object) ? indexExpression : Expression.Convert(indexExpression, typeof(object));

        return Expression.Condition(safeAccess, valueObj, Expression.Constant(null, typeof(object)));
    }

    /// <summary>
    /// Builds comparison expression for dictionary values.
    /// :  = Contains/Like matching
    /// =  = Exact equality  
    /// !  = NOT equal
    /// >= = Greater than or equal (numeric/lexicographic)
    /// <= = Less than or equal (numeric/lexicographic)
    /// </summary>
    private Expression BuildDictionaryComparison(Expression objectValue, FieldQueryNode node)
    {
        // For contains operator (:), use string matching (contains/wildcard)
        // Also for colon-semantics values with Equal operator
        if (node.Operator == ComparisonOperator.Contains 
            || (node.UseColonSemantics && node.Operator == ComparisonOperator.Equal))
        {
            string pattern;
            bool isQuoted = node.IsQuoted;
            if (node.WildcardPattern != null)
            {
                pattern = node.WildcardPattern;
            }
            else if (!node.IsQuoted)
            {
                // Unquoted values are wrapped in stars so they match as a substring. For example,
                // tier:gold becomes "*gold*".
                pattern = $"*{node.OriginalValueString ?? node.Value?.ToString() ?? ""}*";
            }
            else if (node.Operator == ComparisonOperator.Contains)
            {
                // For explicit : with quoted value, use exact string (already handled by isQuoted flag)
                pattern = node.Value?.ToString() ?? "";
            }
            else
            {
                // For quoted = or other operators, pass the value through (case-insensitive in helper)
                pattern = node.Value?.ToString() ?? "";
            }

            var stringMatchMethod = typeof(DictionaryValueComparer)
                .GetMethod(nameof(DictionaryValueComparer.StringMatch))!;
            return Expression.Call(
                stringMatchMethod,
                objectValue,
                Expression.Constant(pattern),
                Expression.Constant(isQuoted)
            );
        }

        // Use the original value string for comparison (not Value which may be numeric)
        var compareStr = node.OriginalValueString ?? node.Value?.ToString() ?? "";

        var compareMethod = typeof(DictionaryValueComparer)
            .GetMethod(nameof(DictionaryValueComparer.Compare))!;

        var compareCall = Expression.Call(
            compareMethod,
            objectValue,
            Expression.Constant(compareStr),
            Expression.Constant(node.Operator)
        );

        // != is built as the negation of an equality comparison,
        // so dictionaries without the key also match.
        if (node.Operator == ComparisonOperator.NotEqual)
        {
            // Build: NOT(Compare(objVal, value, Equal))
            var equalCall = Expression.Call(
                compareMethod,
                objectValue,
                Expression.Constant(compareStr),
                Expression.Constant(ComparisonOperator.Equal)
            );
            return Expression.Not(equalCall);
        }

        return compareCall;
    }

    /// <summary>
    /// Builds ContainsKey expression for dictionary key existence check.
    /// </summary>
    private Expression BuildDictionaryContainsKey(Expression dictionaryAccess, QueryFieldMetadata field, string key)
    {
        var dictType = dictionaryAccess.Type;
        var keyType = field.DictionaryKeyType!;
        var valueType = field.DictionaryValueType!;

        // Null check
        var nullCheck = Expression.NotEqual(dictionaryAccess, Expression.Constant(null, dictType));

        // For string keys, use case-insensitive comparison
        if (keyType == typeof(string))
        {
            var containsIgnoreCaseMethod = typeof(DictionaryValueComparer)
                .GetMethod(nameof(DictionaryValueComparer.ContainsKeyIgnoreCase))!
                .MakeGenericMethod(valueType);
            var containsIgnoreCaseCall = Expression.Call(
                containsIgnoreCaseMethod,
                dictionaryAccess,
                Expression.Constant(key)
            );
            return Expression.AndAlso(nullCheck, containsIgnoreCaseCall);
        }

        // For non-string keys, standard ContainsKey with conversion
        var keyExpr = Expression.Constant(ConvertValue(key, keyType, null), keyType);

        // Get ContainsKey method
        var containsKeyMethod = dictType.GetMethod("ContainsKey")!;
        var containsKeyCall = Expression.Call(dictionaryAccess, containsKeyMethod, keyExpr);

        // A null dictionary means the key is absent, so HasValue is false instead of throwing.
        return Expression.AndAlso(nullCheck, containsKeyCall);
    }

    /// <summary>
    /// Builds "any value matches" expression for dictionary fields queried without key path.
    /// Example: featureState:&lt;value&gt; → .Values.Any(v => StringMatch(v, pattern))
    /// </summary>
    private Expression BuildDictionaryAnyValueMatch(Expression dictionaryAccess, QueryFieldMetadata field, FieldQueryNode node)
    {
        var dictType = dictionaryAccess.Type;
        var valueType = field.DictionaryValueType!;

        // Null check
        var nullCheck = Expression.NotEqual(dictionaryAccess, Expression.Constant(null, dictType));

        // Get the Values property (IEnumerable<TValue>)
        var valuesProp = dictType.GetProperty("Values")!;
        var valuesAccess = Expression.Property(dictionaryAccess, valuesProp);

        // Create a lambda parameter v: TValue
        var vParam = Expression.Parameter(valueType, "v");

        // Build match pattern from node
        string pattern;
        bool isQuoted = node.IsQuoted;
        if (node.Operator == ComparisonOperator.Contains || node.HasWildcard)
        {
            // node.Value is interpolated directly here. For a numeric value, its ToString may
            // differ from the typed text, unlike the OriginalValueString used below.
            pattern = node.WildcardPattern ?? $"*{node.Value}*";
        }
        else if (node.IsQuoted)
        {
            pattern = node.Value?.ToString() ?? "";
        }
        else
        {
            // Non-wildcard: treat as contains
            pattern = $"*{node.OriginalValueString ?? node.Value?.ToString() ?? ""}*";
        }

        // Value types are boxed to object for the match helper
        Expression valueObj = valueType.IsValueType
            ? Expression.Convert(vParam, typeof(object))
            : (Expression)vParam;
        Expression matchExpr = Expression.Call(
            typeof(DictionaryValueComparer).GetMethod(nameof(DictionaryValueComparer.StringMatch))!,
            valueObj,
            Expression.Constant(pattern),
            Expression.Constant(isQuoted)
        );

        var lambda = Expression.Lambda(matchExpr, vParam);

        // Use Enumerable.Any(source, predicate) over the dictionary values
        var anyMethod = typeof(Enumerable).GetMethods()
            .First(m => m.Name == "Any" && m.GetParameters().Length == 2)
            .MakeGenericMethod(valueType);

        var anyCall = Expression.Call(anyMethod, valuesAccess, lambda);

        // A null dictionary or an empty dictionary both give false, so field:value never matches a
        // record with no values.
        return Expression.AndAlso(nullCheck, anyCall);
    }

    /// <summary>
    /// Builds wildcard match expression (contains, starts with, ends with).
    /// </summary>
    private Expression BuildWildcardMatchExpression(Expression stringExpression, string pattern)
    {
        var hasLeadingStar = pattern.StartsWith('*');
        var hasTrailingStar = pattern.EndsWith('*');
        var cleanPattern = pattern.Trim('*');

        // Null check
        var nullCheck = Expression.NotEqual(stringExpression, Expression.Constant(null, typeof(string)));

        Expression matchExpr;

        if (hasLeadingStar && hasTrailingStar)
        {
            // Contains: *text*
            matchExpr = BuildStringContainsCall(stringExpression, cleanPattern);
        }
        else if (hasLeadingStar)
        {
            // EndsWith: *text
            matchExpr = BuildStringEndsWithCall(stringExpression, cleanPattern);
        }
        else if (hasTrailingStar)
        {
            // StartsWith: text*
            matchExpr = BuildStringStartsWithCall(stringExpression, cleanPattern);
        }
        else
        {
            // No wildcard: treat as contains
            matchExpr = BuildStringContainsCall(stringExpression, cleanPattern);
        }

        return Expression.AndAlso(nullCheck, matchExpr);
    }

    /// <summary>
    /// Builds String.Contains(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringContainsCall(Expression stringExpression, string value)
    {
        var containsMethod = typeof(string).GetMethod("Contains", [typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            stringExpression,
            containsMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds String.StartsWith(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringStartsWithCall(Expression stringExpression, string value)
    {
        var startsWithMethod = typeof(string).GetMethod("StartsWith", [typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            stringExpression,
            startsWithMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds String.EndsWith(value) call with case-insensitive comparison.
    /// </summary>
    private Expression BuildStringEndsWithCall(Expression stringExpression, string value)
    {
        var endsWithMethod = typeof(string).GetMethod("EndsWith", [typeof(string), typeof(StringComparison)])!;

        return Expression.Call(
            stringExpression,
            endsWithMethod,
            Expression.Constant(value),
            Expression.Constant(StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Builds expression to convert any property to its string representation.
    /// </summary>
    private Expression BuildToStringExpression(Expression expression)
    {
        var exprType = expression.Type;

        // Nullable value types: null string when HasValue is false
        // This distinguishes "null" from "empty string" for nullable fields
        var underlyingType = Nullable.GetUnderlyingType(exprType);
        // For a nullable field with no value, the result is null instead of "", so the wildcard
        // null guard excludes it rather than matching an empty pattern.
        if (underlyingType != null)
        {
            var hasValueProp = exprType.GetProperty("HasValue")!;
            var valueProp = exprType.GetProperty("Value")!;
            // This uses the underlying type's own parameterless ToString, so enums give their
            // names and numbers use the current culture.
            var baseToString = underlyingType.GetMethod("ToString", Type.EmptyTypes)!;

            var hasValueCheck = Expression.Property(expression, hasValueProp);
            var toStringCall = Expression.Call(Expression.Property(expression, valueProp), baseToString);
            return Expression.Condition(hasValueCheck, toStringCall, Expression.Constant(null, typeof(string)));
        }

        // Non-nullable value types (int, bool, DateTime, enum) — always call ToString
        if (exprType.IsValueType)
        {
            var baseToString = exprType.GetMethod("ToString", Type.EmptyTypes)!;
            return Expression.Call(expression, baseToString);
        }

        // Reference types: null check
        var nullCheck = Expression.NotEqual(expression, Expression.Constant(null, exprType));
        // This uses a virtual call to object.ToString, which dispatches to the runtime type's
        // override.
        var referenceToString = Expression.Call(expression, typeof(object).GetMethod("ToString")!);
        return Expression.Condition(nullCheck, referenceToString, Expression.Constant(null, typeof(string)));
    }

    /// <summary>
    /// Converts value to target type, applying enum conversion, alias resolution, and numeric conversion.
    /// </summary>
    private object? ConvertValue(object? value, Type targetType, QueryFieldMetadata? field)
    {
        if (value == null)
            return null;

        // Check if value is an alias (for enum fields)
        if (field != null && value is string strValue && field.Aliases.Count > 0)
        {
            var alias = field.Aliases.FirstOrDefault(a => 
                string.Equals(a.Alias, strValue, StringComparison.OrdinalIgnoreCase));
            if (alias != null)
            {
                return alias.Value;
            }
        }

        // If target is string and source is numeric - use the numeric value's string form
        // Example: severity = 2 where severity is a string field
        if (targetType == typeof(string) && IsNumericType(value.GetType()))
        {
            return value.ToString();
        }

        // Nullable targets convert to their underlying type. Expression.Constant with the nullable
        // type then accepts the result.
        var actualTargetType = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // If already the correct type, return as-is
        if (value.GetType() == actualTargetType || value.GetType() == targetType)
        {
            return value;
        }

        // Convert string to target type
        if (value is string str)
        {
            if (actualTargetType.IsEnum)
            {
                // Try to parse as enum
                if (Enum.TryParse(actualTargetType, str, ignoreCase: true, out var enumValue))
                {
                    return enumValue;
                }

                throw new QueryFilterException($"Cannot convert '{str}' to {actualTargetType.Name}");
            }

            try
            {
                // Numbers are read with the invariant culture, as the parser reads them, so "2.5"
                // is never taken as 25; other strings use the current culture. Failures such as a
                // bad format or overflow are rethrown as query errors with the cause attached.
                return Convert.ChangeType(str, actualTargetType,
                    IsNumericType(actualTargetType) ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                throw new QueryFilterException($"Cannot convert '{str}' to {actualTargetType.Name}: {ex.Message}");
            }
        }

        // For numeric types, apply conversion
        if (IsNumericType(value.GetType()) && IsNumericType(actualTargetType))
        {
            try
            {
                // Narrowing conversions that overflow, for example 300 to byte, throw and are
                // reported as query errors.
                return Convert.ChangeType(value, actualTargetType);
            }
            catch (Exception ex)
            {
                throw new QueryFilterException($"Cannot convert '{value}' to {actualTargetType.Name}: {ex.Message}");
            }
        }

        // Numeric value for an enum field
        if (actualTargetType.IsEnum && IsNumericType(value.GetType()))
        {
            return Enum.ToObject(actualTargetType, value);
        }

        // Any other combination is passed through unchanged. A type mismatch then surfaces when
        // the expression is built.
        return value;
    }

    /// <summary>
    /// Checks if a type is numeric.
    /// </summary>
    private static bool IsNumericType(Type type)
    {
        return type == typeof(sbyte) || type == typeof(byte) ||
               type == typeof(short) || type == typeof(ushort) ||
               type == typeof(int) || type == typeof(uint) ||
               type == typeof(long) || type == typeof(ulong) ||
               type == typeof(float) || type == typeof(double) ||
               type == typeof(decimal);
    }
}
