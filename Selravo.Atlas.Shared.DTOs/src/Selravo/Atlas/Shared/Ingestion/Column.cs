/*
 * Defines serializable table columns: each holds a name, a bool array of null flags and a typed
 * value array. The abstract Column base carries MessagePack union tags so the concrete subtype can
 * be written and read back. Each concrete column is a sealed record whose equality, hashing,
 * printing and copying first call into the base, which contributes only the runtime type. Both
 * arrays are held by reference, so copies share them and equality compares array identity rather
 * than contents.
 */
using System.Text;
using MessagePack;

namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Each Union number is the tag written ahead of the payload to choose the subtype on read, so
/// renumbering or reusing a tag changes how already serialized data is read back.
/// </summary>
[Union(0, typeof(DoubleColumn))]
[Union(1, typeof(LongColumn))]
[Union(2, typeof(StringColumn))]
[Union(3, typeof(BoolColumn))]
[Union(4, typeof(DateTimeColumn))]
[Union(5, typeof(FloatColumn))]
[Union(6, typeof(IntColumn))]
public abstract record Column
{
    /// <summary>
    /// For the base alone this yields "Column { }": PrintMembers adds nothing and returns false, so
    /// the extra space is skipped.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("Column");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returning false tells derived overrides not to write a separating comma before their first
    /// member.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder) {
        return false;
    }

    /// <summary>
    /// Hashes only the runtime type; derived records fold this in first, then their own fields.
    /// </summary>
    public override int GetHashCode() {
        return EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
    }

    /// <summary>
    /// Passes only for the same instance, or a non-null column of exactly the same runtime type;
    /// derived Equals then add field checks.
    /// </summary>
    public virtual bool Equals(Column? other) {
        return ((object)this == other) || ((object?)other != null && EqualityContract == other.EqualityContract);
    }

    /// <summary>
    /// Called by derived copy constructors in with-expressions; the base has no fields to copy.
    /// </summary>
    protected Column(Column original) {
    }

    protected Column() {
    }
}

[MessagePackObject]
public sealed record DoubleColumn : Column
{
    private readonly string _name;
    /// <summary>
    /// The constructor and init accessors store the arrays as given, without copying them or
    /// checking their length against Values.
    /// </summary>
    private readonly bool[] _nulls;
    private readonly double[] _values;

    public DoubleColumn(string Name, bool[] Nulls, double[] Values)
    {
        _name = Name;
        _nulls = Nulls;
        _values = Values;
    }

    /// <summary>
    /// Key numbers fix each property's position in the serialized MessagePack array, so changing
    /// them breaks reading data already written.
    /// </summary>
    [Key(0)]
    public string Name
    {
        get => _name;
        init => _name = value;
    }

    [Key(1)]
    public bool[] Nulls
    {
        get => _nulls;
        init => _nulls = value;
    }

    [Key(2)]
    public double[] Values
    {
        get => _values;
        init => _values = value;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("DoubleColumn");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// With the base returning false, no leading comma is written, giving for example DoubleColumn
    /// { Name = price, Nulls = System.Boolean[], Values = System.Double[] }, because arrays print
    /// their type name, not their elements.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder) {
        if (base.PrintMembers(builder)) {
            builder.Append(", ");
        }
        builder.Append("Name = ");
        builder.Append((object?)Name);
        builder.Append(", Nulls = ");
        builder.Append((object?)Nulls);
        builder.Append(", Values = ");
        builder.Append((object?)Values);
        return true;
    }

    /// <summary>
    /// Starts from the base hash, then for name, nulls and values in turn multiplies by -1521134295
    /// and adds that field's hash; the default comparer hashes arrays by reference.
    /// </summary>
    public override int GetHashCode() {
        return
            (((base.GetHashCode() * -1521134295 +
            EqualityComparer<string>.Default.GetHashCode(_name)) * -1521134295 +
            EqualityComparer<bool[]>.Default.GetHashCode(_nulls)) * -1521134295 +
            EqualityComparer<double[]>.Default.GetHashCode(_values));
    }

    /// <summary>
    /// base.Equals rejects null and other runtime types first, so other is known to be non-null
    /// here; arrays match only when they are the same instances.
    /// </summary>
    public bool Equals(DoubleColumn? other) {
        return
            ((object)this == other) ||
            (
                base.Equals(other) &&
                EqualityComparer<string>.Default.Equals(_name, other!._name) &&
                EqualityComparer<bool[]>.Default.Equals(_nulls, other._nulls) &&
                EqualityComparer<double[]>.Default.Equals(_values, other._values)
            );
    }

    /// <summary>
    /// Shallow copy used by with-expressions: the new column shares the original's Nulls and Values
    /// arrays.
    /// </summary>
    private DoubleColumn(DoubleColumn original) : base(original) {
        _name = original._name;
        _nulls = original._nulls;
        _values = original._values;
    }

    /// <summary>
    /// Supports var (name, nulls, values) = column and returns the column's own array instances.
    /// </summary>
    public void Deconstruct(out string Name, out bool[] Nulls, out double[] Values) {
        Name = this.Name;
        Nulls = this.Nulls;
        Values = this.Values;
    }
}

/// <summary>
/// Same layout, keys and equality rules as DoubleColumn, with long values.
/// </summary>
[MessagePackObject]
public sealed record LongColumn : Column
{
    private readonly string _name;
    private readonly bool[] _nulls;
    private readonly long[] _values;

    public LongColumn(string Name, bool[] Nulls, long[] Values)
    {
        _name = Name;
        _nulls = Nulls;
        _values = Values;
    }

    [Key(0)]
    public string Name
    {
        get => _name;
        init => _name = value;
    }

    [Key(1)]
    public bool[] Nulls
    {
        get => _nulls;
        init => _nulls = value;
    }

    [Key(2)]
    public long[] Values
    {
        get => _values;
        init => _values = value;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("LongColumn");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder) {
        if (base.PrintMembers(builder)) {
            builder.Append(", ");
        }
        builder.Append("Name = ");
        builder.Append((object?)Name);
        builder.Append(", Nulls = ");
        builder.Append((object?)Nulls);
        builder.Append(", Values = ");
        builder.Append((object?)Values);
        return true;
    }

    public override int GetHashCode() {
        return
            (((base.GetHashCode() * -1521134295 +
            EqualityComparer<string>.Default.GetHashCode(_name)) * -1521134295 +
            EqualityComparer<bool[]>.Default.GetHashCode(_nulls)) * -1521134295 +
            EqualityComparer<long[]>.Default.GetHashCode(_values));
    }

    public bool Equals(LongColumn? other) {
        return
            ((object)this == other) ||
            (
                base.Equals(other) &&
                EqualityComparer<string>.Default.Equals(_name, other!._name) &&
                EqualityComparer<bool[]>.Default.Equals(_nulls, other._nulls) &&
                EqualityComparer<long[]>.Default.Equals(_values, other._values)
            );
    }

    private LongColumn(LongColumn original) : base(original) {
        _name = original._name;
        _nulls = original._nulls;
        _values = original._values;
    }

    public void Deconstruct(out string Name, out bool[] Nulls, out long[] Values) {
        Name = this.Name;
        Nulls = this.Nulls;
        Values = this.Values;
    }
}
