namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// One expanded strategy interval from an instance-map definition. Mirrors
/// <c>Selravo.Core.Shared.Model.StrategyInterval</c> shape but stays inside the Pattern-1a
/// data layer so this slice doesn't drag in the Core.Shared.Model dependency.
///
/// v1 supports four shapes:
///   1. Plain binding — <see cref="BindingPath"/> populated, rest null.
///   2. Literal value — <see cref="Value"/> populated, rest null.
///   3. Function pipeline — <see cref="FunctionUri"/> + <see cref="Arguments"/> populated.
///   4. Composition with members — <see cref="FunctionUri"/> + <see cref="Arguments"/> +
///      <see cref="Members"/> populated. Each member key's list is a nested expanded
///      strategy chain that the builder hands to <c>CompositionStrategy.AddMember</c>.
///
/// All string tokens here ([name, value] tokens INSIDE <c>value</c> or <c>functionUri</c>)
/// are already interpolated against the parent instance's field values; runtime engine
/// sees concrete URIs and concrete literals.
/// </summary>
public record ExpandedStrategyInterval(
    /// <summary>
    /// Strategy type discriminator. Mirrors
    /// <c>Selravo.Atlas.Shared.Model.Strategies.StrategyType</c> enum-name strings:
    /// <c>"ValueBinding"</c>, <c>"BindingFunction"</c>, <c>"Literal"</c>, or <c>"Composition"</c>.
    /// The I-T6 builder reflects over this to construct the right Core strategy.
    /// </summary>
    string StrategyType,
    long ValidFromTicks,
    string? BindingPath = null,
    object? Value = null,
    string? FunctionUri = null,
    IReadOnlyList<ExpandedStrategyArgument>? Arguments = null,
    IReadOnlyDictionary<string, IReadOnlyList<ExpandedStrategyInterval>>? Members = null,
    /// <summary>
    /// For <c>Composition</c> only — the index instance URI used by its members (per
    /// upstream <c>CompositionStrategy</c> comment "Use this on each of the composition
    /// member strategies to get the instance/properties needed"). Null for other types.
    /// </summary>
    string? InstanceUri = null,
    /// <summary>
    /// For binding-bearing types only — the property name receiving the strategy.
    /// Populated on the <em>outer</em> interval. Null for composition members and
    /// <c>Literal</c> (which has no binding).
    /// </summary>
    string? PropertyUri = null);

/// <summary>
/// One expanded function-call argument. Mirrors
/// <c>Selravo.Atlas.Shared.Model.Strategies.StrategyArgument</c>.
/// </summary>
/// <summary>
/// One argument slot inside an <see cref="ExpandedStrategyInterval"/>.
///
/// Two orthogonal dimensions, per IA-4032 / IA-4042 / IA-4043 and IA-4046:
///
/// <para><b>Slot kind</b> — the <c>Parameter</c> field by itself:</para>
/// <list type="bullet">
///   <item>Bare positional (non-negative, no <c>=</c> prefix) — primary input.</item>
///   <item>Bare constant (negative) — interleaved constant between primary inputs.</item>
///   <item><c>name=value</c> — named slot. Disambiguated at engine time by the named
///     function's <c>[FunctionName(a, b, c)]</c> parameter-name list.</item>
///   <item><c>param=name</c> — explicit param-binding: looks up a sibling interval's
///     value by property-name (via <see cref="Order"/>) or by member-key (via the
///     embedded slash/space path, e.g. <c>Task1/End</c>, <c>AA Format Data/Style</c>).
///     Core's <c>BindingFunction.EnsureResolvedParameters</c> resolves the path at
///     function setup. See IA-4043 and IA-4046.</item>
///   <item><c>param=$i</c> — explicit index-binding: same mechanism, but reaches a
///     sibling <em>timeline</em> by 0-based collection index. See IA-4043.</item>
/// </list>
///
/// <para><b>Source</b> — which interval the value comes from (derived; not stored):</para>
/// <list type="bullet">
///   <item><b>Sibling (wire)</b> — Literal strategy interval on the same parent (the
///     interval that hosts this argument). See IA-4032.</item>
///   <item><b>Member (tree)</b> — reached via the <c>param=path</c> mechanism, walking
///     sibling intervals by property-name/index or member-key/property-name (see
///     IA-4046 for the formalisation as <c>IValueSetterStrategy</c> /
///     <c>IMemberContainerStrategy</c> on the Core side).</item>
/// </list>
/// </summary>
public record ExpandedStrategyArgument(
    /// <summary>Value type — informational; the engine may use it for type coercion checks.</summary>
    string Type,
    /// <summary>
    /// Slot identifier. Combined with <see cref="Value"/> / <see cref="Order"/> to form the
    /// arg's <em>wire shape</em>:
    /// <list type="bullet">
    ///   <item>Bare positional numeric (<c>0</c>, <c>1</c>, …): primary input value.</item>
    ///   <item>Bare negative numeric (<c>-1</c>, <c>-2</c>, …): interleaved constant.</item>
    ///   <item><c>name=value</c>: named constant arg (e.g. <c>day=Thursday</c>); Value holds
    ///         the bare name. "name" is a function-named label, not a literal-value
    ///         discriminator — the name <em>describes</em> what the constant means for this
    ///         function.</item>
    ///   <item><c>param=name</c>: property-bound value; resolved at engine setup against
    ///         the sibling/native chain. Disambiguation (property-name vs member-key) by
    ///         <see cref="Order"/>: <c>0</c> = property-name, non-zero = member-key
    ///         (format <c>key/path/segments</c> or <c>key path/segments</c>).</item>
    ///   <item><c>param=$i</c>: index-anchored value; Value holds the bare integer
    ///         collection index (0-based). Resolved at engine setup against
    ///         <c>InstanceProperties</c> (sibling mode) or <c>AllValues</c> (native mode).</item>
    /// </list>
    /// </summary>
    string Parameter,
    int Order,
    /// <summary>
    /// Wire payload — interpretation depends on <see cref="Parameter"/>:
    /// bare positional numeric → primary input · bare negative numeric → constant ·
    /// <c>name=value</c> → constant value · <c>param=name</c> → property name (or empty
    /// for member-key form) · <c>param=$i</c> → integer index.
    /// </summary>
    string? Value,
    string? PropertyUri,
    string? InstanceUri);
