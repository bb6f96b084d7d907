/*
 * Turns Cypher expression trees into compiled delegates that read a Row and an ExecutionContext.
 * Compile and CompilePredicate set the per-call non-entity variable set, create the two lambda
 * parameters and hand the root node to CompileExpression, which dispatches on node type. Most
 * nodes become calls to static helper classes with operands boxed by EnsureObject, while logical
 * nodes coerce their operands through EnsureBool. Variables resolve first through comprehension
 * bindings in _elementVars and then through row slots; properties resolve through component IDs
 * keyed as "variable.property" or by bare name. Lists, CASE and comprehensions compile their
 * sub-expressions into separate delegates that are embedded as constants.
 */
using System.Linq.Expressions;
using System.Reflection;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Compiles CypherExpression AST nodes into Linq.Expressions delegates.
/// The compiled code returns object? boxed values.
/// </summary>
public class ExpressionCompiler
{
    /// <summary>
    /// Optional schema source. It is null when built with the parameterless constructor; then the
    /// compound-property fast path in CompileNestedPropertyAccess is skipped, and valueAt
    /// resolution that needs the component registry throws.
    /// </summary>
    private readonly World? _world;

    // Embedded per-branch string vars that must resolve via the row at runtime even
    // when the same name is an entity variable elsewhere in the query. Set at the start
    // of Compile/CompilePredicate; empty on the default path.
    private IReadOnlySet<string> _nonEntityVariables = EmptyStringSet;

    // Variables bound by enclosing list-comprehension / quantifier expressions, keyed by
    // variable name; the expression is an element read of the comprehension's domain
    // snapshot. Consulted by CompileVariable and CompilePropertyAccess before row-slot
    // resolution.
    private readonly Dictionary<string, Expression> _elementVars = new();

    /// <summary>
    /// Without a World, nested property chains always go through GetNestedField, and valueAt works
    /// only when its property is found in the supplied component map.
    /// </summary>
    public ExpressionCompiler() { _world = null; }

    /// <summary>
    /// With a World, component names can be resolved from its registry, and compound property
    /// bindings can map a nested path straight to its own component ID.
    /// </summary>
    public ExpressionCompiler(World world) { _world = world; }

    /// <summary>
    /// Compiles an expression to a delegate that takes a Row and ExecutionContext and returns an object? value.
    /// </summary>
    /// <param name="expr">The expression AST to compile</param>
    /// <param name="variableSlots">Map from variable name to row slot index</param>
    /// <param name="propertyComponentIds">Map from "variable.property" to component ID</param>
    /// <param name="nonEntityVariables">Names bound as value-typed (string) in this compilation that must not resolve as entity slots</param>
    public Func<Row, ExecutionContext, System.Threading.Tasks.ValueTask<object?>> Compile(
        CypherExpression expr,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds,
        IReadOnlySet<string>? nonEntityVariables = null)
    {
        // Reset on every call so a set passed to an earlier compile does not carry over into this
        // one. Null falls back to the shared empty set, so any variable may then resolve as an
        // entity slot.
        _nonEntityVariables = nonEntityVariables ?? EmptyStringSet;
        // These two parameter objects are threaded through the whole recursion, and the
        // sub-lambdas built for lists, CASE and comprehensions reuse the same instances as their
        // own parameters, so every compiled piece reads the same row and context.
        var rowParam = Expression.Parameter(typeof(Row), "row");
        var ctxParam = Expression.Parameter(typeof(ExecutionContext), "ctx");

        // The static type of body depends on the root node: object for literals and helper calls
        // returning object, bool for AND, OR, NOT, IS NULL and type tests.
        var body = CompileExpression(expr, rowParam, ctxParam, variableSlots, propertyComponentIds);

        // Box the result as object?. Value types already box; reference types pass through.
        var boxed = Expression.Convert(body, typeof(object));
        // Wrap in ValueTask<object?> so all delegates are awaitable uniformly.
        var wrapped = Expression.Call(
            typeof(System.Threading.Tasks.ValueTask).GetMethod("FromResult")!.MakeGenericMethod(typeof(object)),
            boxed);
        // The lambda takes exactly the row and context parameters created above; any sub-tree
        // built with other parameter objects would fail here.
        var lambda = Expression.Lambda<Func<Row, ExecutionContext, System.Threading.Tasks.ValueTask<object?>>>(
            wrapped, rowParam, ctxParam);

        // The tree is compiled once here. The returned delegate never awaits: FromResult yields an
        // already completed ValueTask, so an awaiting caller continues synchronously.
        return lambda.Compile();
    }

    /// <summary>
    /// Compiles an expression to a specialized boolean predicate delegate.
    /// </summary>
    public Func<Row, ExecutionContext, System.Threading.Tasks.ValueTask<bool>> CompilePredicate(
        CypherExpression expr,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds,
        IReadOnlySet<string>? nonEntityVariables = null)
    {
        // Same per-call reset as in Compile; the predicate path shares every node compiler with
        // the value path and differs only in how the root result is finished.
        _nonEntityVariables = nonEntityVariables ?? EmptyStringSet;
        var rowParam = Expression.Parameter(typeof(Row), "row");
        var ctxParam = Expression.Parameter(typeof(ExecutionContext), "ctx");

        var body = CompileExpression(expr, rowParam, ctxParam, variableSlots, propertyComponentIds);

        // Literals, variables and helper calls typed object go through PredicateHelper.IsTrue;
        // AND, OR, NOT, IS NULL and type tests already yield bool and pass through unchanged.
        var boolBody = body.Type == typeof(bool) ? body : EnsureBool(body);
        var wrapped = Expression.Call(
            typeof(System.Threading.Tasks.ValueTask).GetMethod("FromResult")!.MakeGenericMethod(typeof(bool)),
            boolBody);
        var lambda = Expression.Lambda<Func<Row, ExecutionContext, System.Threading.Tasks.ValueTask<bool>>>(
            wrapped, rowParam, ctxParam);

        return lambda.Compile();
    }

    /// <summary>
    /// Central dispatcher, called recursively by every compound node. The node's runtime type
    /// selects exactly one private compiler, and the static type of the returned Expression varies
    /// by node, which is why callers wrap results in EnsureObject or EnsureBool before combining
    /// them.
    /// </summary>
    private Expression CompileExpression(
        CypherExpression expr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        switch (expr)
        {
            case LiteralExpression lit:
                return CompileLiteral(lit);

            case VariableExpression varExpr:
                return CompileVariable(varExpr, rowParam, variableSlots);

            case PropertyAccessExpression propExpr:
                return CompilePropertyAccess(propExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ComparisonExpression cmpExpr:
                return CompileComparison(cmpExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case AndExpression andExpr:
                return CompileAnd(andExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case OrExpression orExpr:
                return CompileOr(orExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case NotExpression notExpr:
                return CompileNot(notExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case IsNullExpression isNullExpr:
                return CompileIsNull(isNullExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case IsNotNullExpression isNotNullExpr:
                return CompileIsNotNull(isNotNullExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ArithmeticExpression arithExpr:
                return CompileArithmetic(arithExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case UnaryMinusExpression unaryExpr:
                return CompileUnaryMinus(unaryExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            // The AST node must be written qualified here because the using alias makes the bare
            // name ParameterExpression mean the LINQ type.
            case Ast.ParameterExpression paramExpr:
                return CompileParameter(paramExpr, ctxParam);

            case FunctionCallExpression funcExpr:
                return CompileFunction(funcExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case CountStarExpression:
                // count(*) is handled by aggregation operator, not per-row expression
                // If it appears here, return a non-null sentinel
                return Expression.Constant(1L, typeof(object));

            // The three string predicates share one compiler and differ only in the StringHelper
            // method name, which is looked up by reflection, so each name must match a public
            // static method on StringHelper.
            case StartsWithExpression startsWith:
                return CompileStringPredicate(startsWith.Value, startsWith.Pattern, "StartsWith",
                    rowParam, ctxParam, variableSlots, propertyComponentIds);

            case EndsWithExpression endsWith:
                return CompileStringPredicate(endsWith.Value, endsWith.Pattern, "EndsWith",
                    rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ContainsExpression contains:
                return CompileStringPredicate(contains.Value, contains.Pattern, "Contains",
                    rowParam, ctxParam, variableSlots, propertyComponentIds);

            case InExpression inExpr:
                return CompileIn(inExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ListExpression listExpr:
                return CompileList(listExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case CaseExpression caseExpr:
                return CompileCase(caseExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case RegexExpression regexExpr:
                return CompileRegex(regexExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ListComprehensionExpression lcExpr:
                return CompileListComprehension(lcExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case ListPredicateExpression lpExpr:
                return CompileListPredicate(lpExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);

            // Type and instance tests share one compiler that checks the boxed operand's runtime
            // type: ArchetypeRef for IS TYPE, EntityRef for IS INSTANCE.
            case IsTypeExpression isTypeExpr:
                return CompileIsKind(isTypeExpr.Operand, typeof(ArchetypeRef), rowParam, ctxParam, variableSlots, propertyComponentIds);

            case IsInstanceExpression isInstExpr:
                return CompileIsKind(isInstExpr.Operand, typeof(EntityRef), rowParam, ctxParam, variableSlots, propertyComponentIds);

            // Compiles to a constant true; nothing from the node is evaluated, so the test holds
            // for every row.
            case IsAnyExpression:
                return Expression.Constant(true);

            case ValueAtExpression vae:
                return CompileValueAt(vae, rowParam, ctxParam, variableSlots, propertyComponentIds);

            case LabelPredicateExpression labelPred:
                return CompileLabelPredicate(labelPred, rowParam, ctxParam, variableSlots, propertyComponentIds);

            // Unknown node types fail while compiling, before any row is evaluated.
            default:
                throw new NotSupportedException($"Expression type {expr.GetType().Name} is not supported");
        }
    }

    /// <summary>
    /// Typing the constant as object keeps a null literal valid and gives every literal the same
    /// static type, so EnsureObject adds no conversion when the literal is passed to a helper.
    /// </summary>
    private static Expression CompileLiteral(LiteralExpression lit)
    {
        // Box all literals as object?. EnsureBool handles conversion to bool
        // for logical expressions.
        return Expression.Constant((object?)lit.Value, typeof(object));
    }

    private Expression CompileVariable(
        VariableExpression varExpr,
        ParameterExpression rowParam,
        Dictionary<string, int> variableSlots)
    {
        // A comprehension-bound variable shadows row slots; its expression is an
        // element read of the comprehension's domain snapshot.
        if (_elementVars.TryGetValue(varExpr.Name, out var shadowed))
            return shadowed;

        // The Dictionary indexer throws KeyNotFoundException at compile time when the name has no
        // slot and is not bound by an enclosing comprehension.
        var slot = variableSlots[varExpr.Name];
        // row[slot]
        var indexExpr = Expression.MakeIndex(
            rowParam,
            typeof(Row).GetProperty("Item", new[] { typeof(int) })!,
            [Expression.Constant(slot)]);

        // The static type is the Row indexer's return type; callers that need object or bool wrap
        // it in EnsureObject or EnsureBool.
        return indexExpr;
    }

    /// <summary>
    /// For a variable.property access the order is: comprehension element, then a component-mapped
    /// property on an entity slot, then a by-name virtual property. Chains go to the nested
    /// compiler, and any other object expression gets a by-name field read.
    /// </summary>
    private Expression CompilePropertyAccess(
        PropertyAccessExpression propExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Base case: variable.property
        if (propExpr.Object is VariableExpression varExpr)
        {
            // Comprehension-bound element: project the property off the element value.
            if (_elementVars.TryGetValue(varExpr.Name, out var element))
            {
                // An element is not a row slot, so its property is passed by name rather than by
                // component ID, and the element value is read from the snapshot box at run time.
                return Expression.Call(
                    typeof(ListComprehensionHelper).GetMethod(nameof(ListComprehensionHelper.GetElementProperty))!,
                    element,
                    Expression.Constant(propExpr.PropertyName),
                    ctxParam);
            }
            // The slot is looked up before the entity checks, so an unbound variable throws here
            // even if a component ID exists for the property.
            var slot = variableSlots[varExpr.Name];
            // Embedded string vars bypass property indexing — they're value-typed in the row.
            if (!_nonEntityVariables.Contains(varExpr.Name)
                && TryGetComponentId(propertyComponentIds, varExpr.Name, propExpr.PropertyName, out var componentId))
            {
                // A known component is read from the entity in the slot by ID. For example, with
                // the map {"n.age": 7}, n.age compiles to GetProperty(row, ctx, slotOfN, 7).
                return Expression.Call(
                    typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetProperty))!,
                    rowParam,
                    ctxParam,
                    Expression.Constant(slot),
                    Expression.Constant(componentId));
            }

            // Reached when no component ID matches or the variable is in the non-entity set; the
            // same slot is passed with the raw property name so the value is found by name at run
            // time.
            return Expression.Call(
                typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetVirtualProperty))!,
                rowParam,
                ctxParam,
                Expression.Constant(slot),
                Expression.Constant(propExpr.PropertyName));
        }

        // Nested case: n.attr.field
        if (propExpr.Object is PropertyAccessExpression)
        {
            // Two or more dotted segments go to the chain compiler, which may map the whole path
            // to one component.
            return CompileNestedPropertyAccess(propExpr, rowParam, ctxParam, variableSlots, propertyComponentIds);
        }

        // Other expression that evaluates to a struct
        var objectExpr = CompileExpression(propExpr.Object, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // Any other object, such as a function result or a parameter, is boxed and its field read
        // by name at run time.
        return Expression.Call(
            typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetNestedField))!,
            EnsureObject(objectExpr),
            Expression.Constant(propExpr.PropertyName));
    }

    /// <summary>
    /// Compiles a point-in-time read: the entity comes from a row slot, the component ID is fixed
    /// at compile time, and only the timestamp is evaluated per row.
    /// </summary>
    private Expression CompileValueAt(
        ValueAtExpression vae,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Unlike CompileVariable, an unbound variable here raises a NotSupportedException that
        // names the variable.
        if (!variableSlots.TryGetValue(vae.EntityVariable, out int slot))
            throw new NotSupportedException(
                $"valueAt references unbound variable '{vae.EntityVariable}'.");

        // The scoped-then-bare map lookup runs first; only when both miss does resolution fall
        // back to ResolveValueAtComponentId.
        int componentId = TryGetComponentId(propertyComponentIds, vae.EntityVariable, vae.PropertyName, out int mappedId)
            ? mappedId
            : ResolveValueAtComponentId(vae.PropertyName, propertyComponentIds);

        // The timestamp compiles in the same scope, so it may use row variables, parameters or
        // comprehension elements; it is boxed before being passed.
        var tsExpr = CompileExpression(vae.TimestampExpression, rowParam, ctxParam, variableSlots, propertyComponentIds);

        return Expression.Call(
            typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.ValueAtSync))!,
            rowParam,
            ctxParam,
            Expression.Constant(slot),
            Expression.Constant(componentId),
            EnsureObject(tsExpr));
    }

    /// <summary>
    /// Fallback chain for valueAt: bare key in the map, then the exact name in the World registry,
    /// then a match on the last ':'-separated segment. Each step runs only when the previous one
    /// missed, and a final miss throws.
    /// </summary>
    private int ResolveValueAtComponentId(string propertyName, Dictionary<string, int> propertyComponentIds)
    {
        if (propertyComponentIds.TryGetValue(propertyName, out int id))
            return id;

        // Without a World there is nothing further to search, so resolution stops with an error
        // naming the property.
        if (_world == null)
            throw new NotSupportedException(
                $"valueAt cannot resolve property '{propertyName}' without a World-bound ExpressionCompiler.");

        if (_world.Components.TryGetId(propertyName, out int resolvedId))
            return resolvedId;

        // Fall back to short-name suffix search across namespaced component names.
        for (int i = 0; i < _world.Components.Count; i++)
        {
            // Scans in index order and returns the first match as the component ID, so if two
            // namespaced names share a last segment the lower index wins. For example, with
            // "geo:position" at index 4, the property name "position" resolves to 4.
            string name = _world.Components.GetName(i);
            // Split then Last yields the whole name when there is no colon, so an unnamespaced
            // name matches only when it equals the property name in full.
            var lastSeg = name.Split(':').Last();
            if (lastSeg == propertyName)
                return i;
        }

        throw new NotSupportedException($"valueAt references unknown property '{propertyName}'.");
    }

    private Expression CompileNestedPropertyAccess(
        PropertyAccessExpression propExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Chain: n.attr.field.subfield ...
        var chain = new List<PropertyAccessExpression>();
        CypherExpression current = propExpr;
        while (current is PropertyAccessExpression pae)
        {
            chain.Add(pae);
            current = pae.Object;
        }
        // Walking outward from the leaf and then reversing puts the access nearest the root first.
        // For n.address.geo.lat the loop collects the lat, geo and address accesses with current
        // ending at n; after reversing, chain[0].PropertyName is "address".
        chain.Reverse();

        // Fast path: a variable-root chain over a compound property. The leaf path is looked
        // up as its own component ID; if it is not there but ends on a nested compound, the
        // intermediate compound is read instead. Otherwise fall back to nested field access.
        if (current is VariableExpression rootVar
            && !_nonEntityVariables.Contains(rootVar.Name)
            && _world != null
            && TryGetComponentId(propertyComponentIds, rootVar.Name, chain[0].PropertyName, out int rootComponentId)
            && _world.TryGetCompoundPropertyBinding(rootComponentId, out var binding)
            && binding is not null)
        {
            // Throws KeyNotFoundException if the root variable has no slot, even though the
            // component lookup above succeeded.
            int rootSlot = variableSlots[rootVar.Name];

            var tail = new List<string>(chain.Count - 1);
            for (int i = 1; i < chain.Count; i++) tail.Add(chain[i].PropertyName);
            // The tail drops the root property. This method only receives chains of at least two
            // accesses, so the tail has at least one name; for n.address.geo.lat the leaf path is
            // "geo.lat".
            string leafPath = string.Join(".", tail);

            // When the dotted path has its own component ID, the value is read straight from the
            // root entity, with no compound decoding.
            if (binding.LeafPathToCompId.TryGetValue(leafPath, out int leafCompId))
            {
                return Expression.Call(
                    typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetProperty))!,
                    rowParam, ctxParam,
                    Expression.Constant(rootSlot),
                    Expression.Constant(leafCompId));
            }

            // The path names a nested compound rather than a leaf, so the whole intermediate
            // compound is read by root component ID and path. When the walk fails as well, control
            // drops to generic field access.
            if (WalkToNestedDescriptor(binding.Descriptor, tail) is not null)
            {
                return Expression.Call(
                    typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetIntermediateCompound))!,
                    rowParam, ctxParam,
                    Expression.Constant(rootSlot),
                    Expression.Constant(rootComponentId),
                    Expression.Constant(leafPath));
            }
        }

        // The object compiles through CompilePropertyAccess again, so shorter prefixes may still
        // hit the fast path, and only the last field is read here. For n.a.b.c without bindings
        // the result is GetNestedField(GetNestedField(read of n.a, "b"), "c").
        var currentExpr = CompileExpression(propExpr.Object, rowParam, ctxParam, variableSlots, propertyComponentIds);
        return Expression.Call(
            typeof(PropertyAccessHelper).GetMethod(nameof(PropertyAccessHelper.GetNestedField))!,
            EnsureObject(currentExpr),
            Expression.Constant(propExpr.PropertyName));
    }

    /// <summary>
    /// Walk a sequence of nested-field names from a compound root and return the descriptor
    /// reached at the last segment, or null if any segment is missing or terminal-primitive.
    /// </summary>
    private static CompoundTypeDescriptor? WalkToNestedDescriptor(
        CompoundTypeDescriptor root, IReadOnlyList<string> segments)
    {
        // An empty segment list returns the root itself. For segments ["geo", "lat"], the result
        // is null when lat is a primitive field, and the descriptor of lat when lat is itself a
        // compound.
        var current = root;
        foreach (var seg in segments)
        {
            // FieldIndex maps a field name to its position in Fields, so the two must agree for
            // the descriptor lookup below to be correct.
            if (!current.FieldIndex.TryGetValue(seg, out int idx))
                return null;
            var nested = current.Fields[idx].NestedCompound;
            if (nested is null) return null;
            current = nested;
        }
        return current;
    }

    private Expression CompileComparison(
        ComparisonExpression cmpExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Both sides are always compiled and evaluated; a comparison does not short-circuit.
        var left = CompileExpression(cmpExpr.Left, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var right = CompileExpression(cmpExpr.Right, rowParam, ctxParam, variableSlots, propertyComponentIds);

        var helperType = typeof(ComparisonHelper);
        // The method is found by name alone, so each name must exist exactly once on
        // ComparisonHelper; an unknown operator throws at compile time.
        string methodName = cmpExpr.Op switch
        {
            ComparisonOp.Equal => "Equal",
            ComparisonOp.NotEqual => "NotEqual",
            ComparisonOp.LessThan => "LessThan",
            ComparisonOp.GreaterThan => "GreaterThan",
            ComparisonOp.LessOrEqual => "LessOrEqual",
            ComparisonOp.GreaterOrEqual => "GreaterOrEqual",
            _ => throw new NotSupportedException($"Comparison operator {cmpExpr.Op} is not supported")
        };

        // Both operands are boxed to object before the call, whatever their compiled static types.
        return Expression.Call(
            helperType.GetMethod(methodName)!,
            EnsureObject(left),
            EnsureObject(right));
    }

    private Expression CompileAnd(
        AndExpression andExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var left = CompileExpression(andExpr.Left, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var right = CompileExpression(andExpr.Right, rowParam, ctxParam, variableSlots, propertyComponentIds);

        // AndAlso short-circuits, so the right side is not evaluated when the left is false; each
        // side first goes through EnsureBool.
        return Expression.AndAlso(EnsureBool(left), EnsureBool(right));
    }

    private Expression CompileOr(
        OrExpression orExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var left = CompileExpression(orExpr.Left, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var right = CompileExpression(orExpr.Right, rowParam, ctxParam, variableSlots, propertyComponentIds);

        // OrElse short-circuits, so the right side is not evaluated when the left is true.
        return Expression.OrElse(EnsureBool(left), EnsureBool(right));
    }

    private Expression CompileNot(
        NotExpression notExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operand = CompileExpression(notExpr.Operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // On a bool operand, Expression.Not is logical negation.
        return Expression.Not(EnsureBool(operand));
    }

    private Expression CompileIsNull(
        IsNullExpression isNullExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operand = CompileExpression(isNullExpr.Operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // Reference comparison with null on the boxed operand. An empty Nullable<T> boxes to null
        // and therefore counts as null; any other value type never does.
        return Expression.Equal(
            EnsureObject(operand),
            Expression.Constant(null, typeof(object)));
    }

    private Expression CompileIsNotNull(
        IsNotNullExpression isNotNullExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operand = CompileExpression(isNotNullExpr.Operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // Exact inverse of IS NULL, built with the same boxing, so the two always give opposite
        // results for the same operand.
        return Expression.NotEqual(
            EnsureObject(operand),
            Expression.Constant(null, typeof(object)));
    }

    private Expression CompileArithmetic(
        ArithmeticExpression arithExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var left = CompileExpression(arithExpr.Left, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var right = CompileExpression(arithExpr.Right, rowParam, ctxParam, variableSlots, propertyComponentIds);

        var helperType = typeof(ArithmeticHelper);
        // The operator maps to a helper method name that is looked up by reflection, so it must
        // match a single public static method on ArithmeticHelper; unknown operators throw at
        // compile time.
        string methodName = arithExpr.Op switch
        {
            ArithmeticOp.Add => "Add",
            ArithmeticOp.Subtract => "Subtract",
            ArithmeticOp.Multiply => "Multiply",
            ArithmeticOp.Divide => "Divide",
            ArithmeticOp.Modulo => "Modulo",
            _ => throw new NotSupportedException($"Arithmetic operator {arithExpr.Op} is not supported")
        };

        return Expression.Call(
            helperType.GetMethod(methodName)!,
            EnsureObject(left),
            EnsureObject(right));
    }

    private Expression CompileUnaryMinus(
        UnaryMinusExpression unaryExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operand = CompileExpression(unaryExpr.Operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // Negation is delegated to ArithmeticHelper.Negate on the boxed operand instead of
        // Expression.Negate, so it does not depend on the operand's static type.
        return Expression.Call(
            typeof(ArithmeticHelper).GetMethod(nameof(ArithmeticHelper.Negate))!,
            EnsureObject(operand));
    }

    private Expression CompileLabelPredicate(
        LabelPredicateExpression labelPred,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operand = CompileExpression(labelPred.Operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // The label list is copied to an array once at compile time and embedded as a constant, so
        // every evaluation receives the same array instance.
        return Expression.Call(
            typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.HasLabels))!,
            EnsureObject(operand),
            Expression.Constant(labelPred.Labels.ToArray()),
            ctxParam);
    }

    private static Expression CompileParameter(
        Ast.ParameterExpression paramExpr,
        ParameterExpression ctxParam)
    {
        // ctx.Parameters[name]
        var parametersProperty = Expression.Property(ctxParam, nameof(ExecutionContext.Parameters));
        // The indexer getter is taken from the interface type, so the call binds through
        // IReadOnlyDictionary<string, object?>; the Parameters property must be assignable to it.
        // The key is the parameter name fixed at compile time.
        var getItem = typeof(IReadOnlyDictionary<string, object?>).GetMethod("get_Item")!;
        return Expression.Call(parametersProperty, getItem, Expression.Constant(paramExpr.Name));
    }

    private Expression CompileFunction(
        FunctionCallExpression funcExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Lowercasing makes function names case-insensitive, so "toUpper" and "TOUPPER" both match
        // "toupper"; error messages still show the original spelling.
        var funcName = funcExpr.FunctionName.ToLowerInvariant();

        // Arguments compile only when a branch asks for them. A branch that asks for an index the
        // call does not have fails when indexing, at compile time.
        Expression Arg(int index) =>
            CompileExpression(funcExpr.Arguments[index], rowParam, ctxParam, variableSlots, propertyComponentIds);

        Expression ObjArg(int index) => EnsureObject(Arg(index));

        // A missing optional argument becomes a typed null constant. For example, substring(s, 2)
        // passes null as the third argument.
        Expression OptionalObjArg(int index) => funcExpr.Arguments.Count > index
            ? EnsureObject(Arg(index))
            : Expression.Constant(null, typeof(object));

        // The helper method is found by name alone, so it must not be overloaded; relative() is
        // overloaded and is therefore looked up with explicit parameter types below.
        static Expression CallHelper(Type helperType, string methodName, params Expression[] args) =>
            Expression.Call(helperType.GetMethod(methodName)!, args);

        // The overload is chosen by the argument's compiled static type. Literals compile to
        // object and take the object overload; the string overload is used only when the argument
        // expression is statically typed string.
        Expression CompileRelativeOneArg()
        {
            var arg = Arg(0);
            if (arg.Type == typeof(string))
            {
                return Expression.Call(
                    typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.Relative), new[] { typeof(string), typeof(ExecutionContext) })!,
                    arg, ctxParam);
            }
            return Expression.Call(
                typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.Relative), new[] { typeof(object), typeof(ExecutionContext) })!,
                EnsureObject(arg), ctxParam);
        }

        // Typed overloads are used only when the offset is statically string and the anchor is
        // long, long?, DateTime or DateTime?. Every other combination, including object-typed
        // literals, uses the (object, object) overload.
        Expression CompileRelativeTwoArg()
        {
            var anchor = Arg(0);
            var offset = Arg(1);
            if (offset.Type == typeof(string))
            {
                // ConvertIfNeeded lifts a long anchor to long? so a single overload serves both; a
                // long? anchor passes unchanged.
                if (anchor.Type == typeof(long) || anchor.Type == typeof(long?))
                {
                    return Expression.Call(
                        typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.Relative), new[] { typeof(long?), typeof(string), typeof(ExecutionContext) })!,
                        ConvertIfNeeded(anchor, typeof(long?)), offset, ctxParam);
                }
                if (anchor.Type == typeof(DateTime) || anchor.Type == typeof(DateTime?))
                {
                    return Expression.Call(
                        typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.Relative), new[] { typeof(DateTime?), typeof(string), typeof(ExecutionContext) })!,
                        ConvertIfNeeded(anchor, typeof(DateTime?)), offset, ctxParam);
                }
            }
            return Expression.Call(
                typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.Relative), new[] { typeof(object), typeof(object), typeof(ExecutionContext) })!,
                EnsureObject(anchor), EnsureObject(offset), ctxParam);
        }

        // Aliases share one arm, such as "toint" and "tointeger" or "ceil" and "ceiling". The
        // relative arms are tried in order, so an argument count other than 1 or 2 reaches the
        // third arm and throws; any unlisted name throws NotSupportedException.
        return funcName switch
        {
            "id" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.Id), ObjArg(0)),
            "labels" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.Labels), ObjArg(0), ctxParam),
            "type" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.Type), ObjArg(0), ctxParam),
            "entityuri" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.EntityUri), ObjArg(0), ctxParam),
            "startnode" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.StartNode), ObjArg(0), ctxParam),
            "endnode" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.EndNode), ObjArg(0), ctxParam),
            "properties" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.Properties), ObjArg(0), ctxParam),
            "keys" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.Keys), ObjArg(0), ctxParam),
            "tostring" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.CypherToString), ObjArg(0)),
            "tointeger" or "toint" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.ToInteger), ObjArg(0)),
            "tofloat" => CallHelper(typeof(FunctionHelper), nameof(FunctionHelper.ToFloat), ObjArg(0)),
            "tobool" or "toboolean" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.ToBooleanOrNull), ObjArg(0)),
            // datetime() with no args returns the current time; with one arg it converts the value.
            "todatetime" or "datetime" => funcExpr.Arguments.Count == 0
                ? Expression.Call(typeof(FunctionHelper).GetMethod(nameof(FunctionHelper.UtcNow))!, ctxParam)
                : CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.ToDateTime), ObjArg(0)),
            "relative" when funcExpr.Arguments.Count == 1 => CompileRelativeOneArg(),
            "relative" when funcExpr.Arguments.Count == 2 => CompileRelativeTwoArg(),
            "relative" => throw new InvalidOperationException(
                $"relative() expects 1 or 2 arguments, got {funcExpr.Arguments.Count}."),
            "ticks" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.TicksFrom), ObjArg(0)),
            "unix" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.UnixSecondsFrom), ObjArg(0)),
            "unixms" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.UnixMillisFrom), ObjArg(0)),
            "fromticks" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.FromTicks), ObjArg(0)),
            "fromunix" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.FromUnixSeconds), ObjArg(0)),
            "fromunixms" => CallHelper(typeof(Selravo.Atlas.Shared.Model.XsdCoercion), nameof(Selravo.Atlas.Shared.Model.XsdCoercion.FromUnixMillis), ObjArg(0)),

            // String functions
            "toupper" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.ToUpper), ObjArg(0)),
            "tolower" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.ToLower), ObjArg(0)),
            "trim" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Trim), ObjArg(0)),
            "ltrim" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.LTrim), ObjArg(0)),
            "rtrim" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.RTrim), ObjArg(0)),
            "left" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Left), ObjArg(0), ObjArg(1)),
            "right" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Right), ObjArg(0), ObjArg(1)),
            "substring" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Substring), ObjArg(0), ObjArg(1), OptionalObjArg(2)),
            "replace" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Replace), ObjArg(0), ObjArg(1), ObjArg(2)),
            "split" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Split), ObjArg(0), ObjArg(1)),
            "reverse" => CallHelper(typeof(StringFunctions), nameof(StringFunctions.Reverse), ObjArg(0)),

            // Math functions
            "abs" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Abs), ObjArg(0)),
            "ceil" or "ceiling" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Ceil), ObjArg(0)),
            "floor" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Floor), ObjArg(0)),
            "round" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Round), ObjArg(0)),
            "sign" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Sign), ObjArg(0)),
            "rand" => CallHelper(typeof(MathFunctions), nameof(MathFunctions.Rand)),

            // List functions
            "size" => CallHelper(typeof(ListFunctions), nameof(ListFunctions.Size), ObjArg(0)),
            "head" => CallHelper(typeof(ListFunctions), nameof(ListFunctions.Head), ObjArg(0)),
            "tail" => CallHelper(typeof(ListFunctions), nameof(ListFunctions.Tail), ObjArg(0)),
            "last" => CallHelper(typeof(ListFunctions), nameof(ListFunctions.Last), ObjArg(0)),
            "range" => CallHelper(typeof(ListFunctions), nameof(ListFunctions.Range), ObjArg(0), ObjArg(1), OptionalObjArg(2)),

            // Path functions
            "nodes" => CallHelper(typeof(PathFunctions), nameof(PathFunctions.Nodes), ObjArg(0)),
            "relationships" => CallHelper(typeof(PathFunctions), nameof(PathFunctions.Relationships), ObjArg(0)),
            "length" => CallHelper(typeof(PathFunctions), nameof(PathFunctions.Length), ObjArg(0)),

            _ => throw new NotSupportedException($"Function '{funcExpr.FunctionName}' is not supported")
        };
    }

    private Expression CompileIsKind(
        CypherExpression operand,
        Type targetType,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var operandExpr = CompileExpression(operand, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // TypeIs on the boxed value yields false for null and true when the runtime type is the
        // target type or derives from it.
        return Expression.TypeIs(EnsureObject(operandExpr), targetType);
    }

    private Expression CompileStringPredicate(
        CypherExpression value,
        CypherExpression pattern,
        string methodName,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Value and pattern compile in the same scope and are both evaluated; the method name
        // passed in selects the StringHelper call.
        var valueExpr = CompileExpression(value, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var patternExpr = CompileExpression(pattern, rowParam, ctxParam, variableSlots, propertyComponentIds);

        return Expression.Call(
            typeof(StringHelper).GetMethod(methodName)!,
            EnsureObject(valueExpr),
            EnsureObject(patternExpr));
    }

    private Expression CompileList(
        ListExpression listExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Each element becomes its own compiled delegate over the shared row and context
        // parameters, in source order. The array is embedded as a constant, and BuildList invokes
        // the delegates at run time.
        var compiledElements = listExpr.Elements
            .Select(e => {
                var expr = CompileExpression(e, rowParam, ctxParam, variableSlots, propertyComponentIds);
                // Elements not already typed object are converted, which boxes value types, so
                // every delegate in the array has the same signature.
                return Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                    expr.Type == typeof(object) ? expr : Expression.Convert(expr, typeof(object)),
                    rowParam, ctxParam).Compile();
            })
            .ToArray();

        return Expression.Call(
            typeof(ListHelper).GetMethod(nameof(ListHelper.BuildList))!,
            Expression.Constant(compiledElements),
            rowParam,
            ctxParam);
    }

    private Expression CompileIn(
        InExpression inExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // The list side may be any expression, such as a list literal, a parameter or a function
        // result; membership is resolved only at run time.
        var valueExpr = CompileExpression(inExpr.Value, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var listExpr = CompileExpression(inExpr.List, rowParam, ctxParam, variableSlots, propertyComponentIds);

        // Membership is checked at runtime by ComparisonHelper.In.
        return Expression.Call(
            typeof(ComparisonHelper).GetMethod(nameof(ComparisonHelper.In))!,
            EnsureObject(valueExpr),
            EnsureObject(listExpr));
    }

    private Expression CompileCase(
        CaseExpression caseExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // Compile subject lambda if present
        Func<Row, ExecutionContext, object?>? subjectLambda = null;
        // With a subject the form is a simple CASE; without one the subject delegate stays null
        // and CaseHelper receives null.
        if (caseExpr.Subject != null)
        {
            var subjectExpr = CompileExpression(caseExpr.Subject, rowParam, ctxParam, variableSlots, propertyComponentIds);
            subjectLambda = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                subjectExpr.Type == typeof(object) ? subjectExpr : Expression.Convert(subjectExpr, typeof(object)),
                rowParam, ctxParam).Compile();
        }

        // Compile when lambdas
        var whenLambdas = caseExpr.Alternatives.Select(alt =>
        {
            // When-delegates are compiled in alternative order.
            var expr = CompileExpression(alt.When, rowParam, ctxParam, variableSlots, propertyComponentIds);
            return Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                expr.Type == typeof(object) ? expr : Expression.Convert(expr, typeof(object)),
                rowParam, ctxParam).Compile();
        }).ToArray();

        // Compile then lambdas
        var thenLambdas = caseExpr.Alternatives.Select(alt =>
        {
            // Then-delegates come from the same alternatives in the same order, so whenLambdas[i]
            // and thenLambdas[i] always belong to the same branch and both arrays have equal
            // length.
            var expr = CompileExpression(alt.Then, rowParam, ctxParam, variableSlots, propertyComponentIds);
            return Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                expr.Type == typeof(object) ? expr : Expression.Convert(expr, typeof(object)),
                rowParam, ctxParam).Compile();
        }).ToArray();

        // Compile else lambda if present
        Func<Row, ExecutionContext, object?>? elseLambda = null;
        // Without an ELSE the delegate stays null and is passed as a typed null.
        if (caseExpr.Else != null)
        {
            var elseExpr = CompileExpression(caseExpr.Else, rowParam, ctxParam, variableSlots, propertyComponentIds);
            elseLambda = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                elseExpr.Type == typeof(object) ? elseExpr : Expression.Convert(elseExpr, typeof(object)),
                rowParam, ctxParam).Compile();
        }

        // The subject and else constants get explicit delegate types so a null value still matches
        // EvaluateCase's parameter types; Expression.Constant(null) alone would be typed object.
        return Expression.Call(
            typeof(CaseHelper).GetMethod(nameof(CaseHelper.EvaluateCase))!,
            Expression.Constant(subjectLambda, typeof(Func<Row, ExecutionContext, object?>)),
            Expression.Constant(whenLambdas),
            Expression.Constant(thenLambdas),
            Expression.Constant(elseLambda, typeof(Func<Row, ExecutionContext, object?>)),
            rowParam,
            ctxParam);
    }

    private Expression CompileRegex(
        RegexExpression regexExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var valueExpr = CompileExpression(regexExpr.Value, rowParam, ctxParam, variableSlots, propertyComponentIds);
        // Both operands are compiled and boxed; the pattern may be any expression, so it is known
        // only at run time.
        var patternExpr = CompileExpression(regexExpr.Pattern, rowParam, ctxParam, variableSlots, propertyComponentIds);

        return Expression.Call(
            typeof(StringHelper).GetMethod(nameof(StringHelper.RegexMatch))!,
            EnsureObject(valueExpr),
            EnsureObject(patternExpr));
    }

    private Expression CompileListComprehension(
        ListComprehensionExpression lcExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        // The domain compiles before the iteration variable is bound, so a same-named variable
        // inside the list expression still refers to the outer binding.
        var domain = CompileExpression(lcExpr.List, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var compiledDomain = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
            domain.Type == typeof(object) ? domain : Expression.Convert(domain, typeof(object)),
            rowParam, ctxParam).Compile();

        // Typed null constants stand in for an absent WHERE or projection, keeping the Evaluate
        // call's argument types fixed.
        Expression predicateConst = Expression.Constant(null, typeof(Func<Row, ExecutionContext, bool>));
        Expression projectionConst = Expression.Constant(null, typeof(Func<Row, ExecutionContext, object?>));

        // Predicate and projection see the iteration variable bound to an element.
        var snapshot = new System.Runtime.CompilerServices.StrongBox<object?>();
        Expression? previous;
        // Any outer binding of the same name is saved so a nested comprehension can shadow it and
        // have it restored afterwards.
        _elementVars.TryGetValue(lcExpr.Variable, out previous);
        // The variable now compiles to a read of snapshot.Value. The same box is passed to
        // Evaluate, so the value in it when the delegates run is the element they see. For
        // example, in [x IN list WHERE x > 1 | x * 2], both uses of x read that box.
        _elementVars[lcExpr.Variable] = Expression.Field(Expression.Constant(snapshot), "Value");

        try
        {
            if (lcExpr.Predicate != null)
            {
                // The predicate is coerced with EnsureBool so it fits a delegate returning bool.
                var compiledPredicate = Expression.Lambda<Func<Row, ExecutionContext, bool>>(
                    EnsureBool(CompileExpression(lcExpr.Predicate, rowParam, ctxParam, variableSlots, propertyComponentIds)),
                    rowParam, ctxParam).Compile();
                predicateConst = Expression.Constant(compiledPredicate,
                    typeof(Func<Row, ExecutionContext, bool>));
            }

            if (lcExpr.Projection != null)
            {
                // The projection is boxed so its delegate returns object.
                var compiledProjection = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                    EnsureObject(CompileExpression(lcExpr.Projection, rowParam, ctxParam, variableSlots, propertyComponentIds)),
                    rowParam, ctxParam).Compile();
                projectionConst = Expression.Constant(compiledProjection,
                    typeof(Func<Row, ExecutionContext, object?>));
            }
        }
        finally
        {
            // Runs even when compiling the body throws, so a failed compile never leaves the
            // binding behind; an outer binding is put back, otherwise the name is removed.
            if (previous is not null) _elementVars[lcExpr.Variable] = previous;
            else _elementVars.Remove(lcExpr.Variable);
        }

        // Evaluate receives the domain delegate, the shared box, the optional predicate and
        // projection, and the current row and context.
        return Expression.Call(
            typeof(ListComprehensionHelper).GetMethod(nameof(ListComprehensionHelper.Evaluate))!,
            Expression.Constant(compiledDomain),
            Expression.Constant(snapshot),
            predicateConst,
            projectionConst,
            rowParam,
            ctxParam);
    }

    private Expression CompileListPredicate(
        ListPredicateExpression lpExpr,
        ParameterExpression rowParam,
        ParameterExpression ctxParam,
        Dictionary<string, int> variableSlots,
        Dictionary<string, int> propertyComponentIds)
    {
        var domain = CompileExpression(lpExpr.List, rowParam, ctxParam, variableSlots, propertyComponentIds);
        var compiledDomain = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
            domain.Type == typeof(object) ? domain : Expression.Convert(domain, typeof(object)),
            rowParam, ctxParam).Compile();

        // A separate box per list predicate, so nested comprehensions and predicates never share
        // element state.
        var snapshot = new System.Runtime.CompilerServices.StrongBox<object?>();
        Expression? previous;
        _elementVars.TryGetValue(lpExpr.Variable, out previous);
        _elementVars[lpExpr.Variable] = Expression.Field(Expression.Constant(snapshot), "Value");

        Func<Row, ExecutionContext, object?> predicate;
        try
        {
            // The predicate compiles while the variable is bound to the box; its delegate returns
            // object, so ListPredicateHelper evaluates the result against the embedded Kind.
            var predBody = CompileExpression(lpExpr.Predicate, rowParam, ctxParam, variableSlots, propertyComponentIds);
            predicate = Expression.Lambda<Func<Row, ExecutionContext, object?>>(
                EnsureObject(predBody), rowParam, ctxParam).Compile();
        }
        finally
        {
            // The binding is restored as in comprehensions, also when compilation throws.
            if (previous is not null) _elementVars[lpExpr.Variable] = previous;
            else _elementVars.Remove(lpExpr.Variable);
        }

        return Expression.Call(
            typeof(ListPredicateHelper).GetMethod(nameof(ListPredicateHelper.Evaluate))!,
            Expression.Constant(lpExpr.Kind),
            Expression.Constant(compiledDomain),
            Expression.Constant(snapshot),
            Expression.Constant(predicate),
            rowParam,
            ctxParam);
    }

    private static Expression EnsureObject(Expression expr)
    {
        // Converting a value type to object boxes it, and a reference type is a plain cast; an
        // expression already typed object is returned unchanged, so no extra node is added.
        return expr.Type == typeof(object) ? expr : Expression.Convert(expr, typeof(object));
    }

    private static bool TryGetComponentId(
        IReadOnlyDictionary<string, int> propertyComponentIds,
        string variable,
        string propertyName,
        out int componentId)
    {
        // The qualified key is tried first, then the bare property name. For example, with the map
        // {"n.name": 3, "name": 5}, n.name resolves to 3 and m.name to 5.
        return propertyComponentIds.TryGetValue($"{variable}.{propertyName}", out componentId)
            || propertyComponentIds.TryGetValue(propertyName, out componentId);
    }

    private static Expression ConvertIfNeeded(Expression expr, Type targetType)
    {
        // Expression.Convert throws at build time when no conversion to the target type exists.
        if (expr.Type != targetType)
            return Expression.Convert(expr, targetType);
        return expr;
    }

    /// <summary>
    /// Shared default for the non-entity set; it is only read here, never added to.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> EmptyStringSet =
        new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Ensures an expression is typed as bool. If it's already bool, return as-is.
    /// If it's object (boxed), evaluate its truthiness via PredicateHelper.IsTrue;
    /// otherwise convert it to bool.
    /// </summary>
    private static Expression EnsureBool(Expression expr)
    {
        if (expr.Type == typeof(bool))
            return expr;

        // Object-typed results get their truthiness from PredicateHelper.IsTrue rather than an
        // unbox, so a null or non-bool value does not hit a cast.
        if (expr.Type == typeof(object))
        {
            var isTruthyMethod = typeof(PredicateHelper).GetMethod(nameof(PredicateHelper.IsTrue))!;
            return Expression.Call(isTruthyMethod, expr);
        }

        // For other static types, Expression.Convert throws at build time when no conversion
        // exists; a bool? with no value throws InvalidOperationException when evaluated.
        return Expression.Convert(expr, typeof(bool));
    }
}
