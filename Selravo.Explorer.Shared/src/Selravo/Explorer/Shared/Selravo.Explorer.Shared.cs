#pragma warning disable CS1591, CS0612, CS0618, CS9113, CS9135, CS8081

namespace Selravo.Explorer.Shared
{
    /// <summary>
    /// Sealed, so its EqualityContract is always typeof(SourceTestError) and its PrintMembers and
    /// copy constructor are private. It has no JsonPropertyName attributes, so System.Text.Json
    /// writes its three properties under their C# names unless a naming policy is configured.
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public sealed record SourceTestError
    {
        /// <summary>Initializes a new instance of the <see cref="SourceTestError" /> record.</summary>
        /// <param name="Criterion">The initial value for the Criterion property.</param>
        /// <param name="Detail">The initial value for the Detail property.</param>
        /// <param name="Field">The initial value for the Field property.</param>
        public SourceTestError(string Criterion, string Detail, string Field)
        {
            // The three strings are stored as given with no null check. A null later hashes as 0,
            // prints as nothing and equals only another null.
            this.Criterion = Criterion;
            this.Detail = Detail;
            this.Field = Field;
        }

        /// <summary>
        /// Init-only, so it can be set by the constructor, an object initializer or a with
        /// expression, and never after construction.
        /// </summary>
        public string Criterion { get; init; }

        public string Detail { get; init; }

        public string Field { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Builds the text from the type name plus PrintMembers; for example new
            // SourceTestError("a", "b", "c") yields SourceTestError { Criterion = a, Detail = b,
            // Field = c }.
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("SourceTestError");
            builder.Append(" { ");
            // PrintMembers here always returns true, so the space before the closing brace is
            // always written.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly used up, so
            // deeply nested printing fails with a catchable exception instead of a stack overflow
            // that ends the process.
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Criterion = ");
            // The cast picks the Append(object) overload; a null string appends nothing, so the
            // text reads "Criterion = , Detail = ..." in that case.
            builder.Append((object?)Criterion);
            builder.Append(", Detail = ");
            builder.Append((object?)Detail);
            builder.Append(", Field = ");
            builder.Append((object?)Field);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Folds the type and the members as ((h(type) * k + h(Criterion)) * k + h(Detail)) * k
            // + h(Field) with k = -1521134295, so position matters and swapping the Criterion and
            // Detail values generally changes the hash. The ! only silences nullable warnings; the
            // default string comparer hashes null as 0.
            return ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Criterion!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Detail!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Field!);
        }
        /// <inheritdoc />
        public bool Equals(SourceTestError? other)
        {
            // Returns true at once for the same reference, then needs the same EqualityContract
            // and ordinal, case-sensitive equality of all three strings, so "Name" and "name"
            // differ.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Criterion, other.Criterion) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Detail, other.Detail) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Field, other.Field));
        }
        /// <summary>
        /// Used by with expressions. Copying the three string references is enough because strings
        /// cannot be changed in place, so a copy never affects the original.
        /// </summary>
        private SourceTestError(SourceTestError original)
        {
            Criterion = original.Criterion;
            Detail = original.Detail;
            Field = original.Field;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Criterion">The value of the Criterion property.</param>
        /// <param name="Detail">The value of the Detail property.</param>
        /// <param name="Field">The value of the Field property.</param>
        public void Deconstruct(out string Criterion, out string Detail, out string Field)
        {
            // Supports var (criterion, detail, field) = error; the out order matches the
            // constructor order.
            Criterion = this.Criterion;
            Detail = this.Detail;
            Field = this.Field;
        }
    }

    /// <summary>
    /// Not sealed, so PrintMembers, Equals and the copy constructor are virtual or protected. A
    /// derived record has a different EqualityContract, so a base instance and a derived instance
    /// with identical members compare unequal.
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public record GetTableQueryRequest
    {
        /// <summary>Initializes a new instance of the <see cref="GetTableQueryRequest" /> record.</summary>
        /// <param name="ItemReferences">The initial value for the ItemReferences property.</param>
        /// <param name="Start">The initial value for the Start property.</param>
        /// <param name="End">The initial value for the End property.</param>
        public GetTableQueryRequest(global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.ItemReference> ItemReferences, global::System.DateTime Start, global::System.DateTime End)
        {
            // Keeps the caller's list object rather than a copy, so later changes to that list
            // show through this record. Start and End are stored as given, with no ordering or
            // DateTimeKind check here.
            this.ItemReferences = ItemReferences;
            this.Start = Start;
            this.End = End;
        }

        /// <summary>
        /// The JSON key is "r", not the property name. Renaming the C# property keeps the wire
        /// format, but changing this string stops JSON that uses the old key from binding.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("r")]
        public global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.ItemReference> ItemReferences { get; init; }

        /// <summary>
        /// System.Text.Json writes DateTime in ISO 8601 form, adding Z for Utc, an offset for Local
        /// and nothing for Unspecified, so the Kind set by the caller shows in the JSON.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("start")]
        public global::System.DateTime Start { get; init; }

        [global::System.Text.Json.Serialization.JsonPropertyName("end")]
        public global::System.DateTime End { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("GetTableQueryRequest");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("ItemReferences = ");
            // The list prints through its own ToString, which for List<T> or an array is the type
            // name rather than the items.
            builder.Append((object?)ItemReferences);
            builder.Append(", Start = ");
            // DateTime.ToString() uses the current culture, so this text changes with machine
            // settings and should not be parsed back.
            builder.Append(Start.ToString());
            builder.Append(", End = ");
            builder.Append(End.ToString());
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The list contributes its own GetHashCode, which is reference-based for List<T> and
            // arrays. Two requests holding different list instances with the same items therefore
            // usually hash differently.
            return ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.ItemReference>>.Default.GetHashCode(ItemReferences!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.GetHashCode(Start)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.GetHashCode(End);
        }
        /// <inheritdoc />
        public virtual bool Equals(GetTableQueryRequest? other)
        {
            // ItemReferences is compared through the list object's own Equals, so equal contents
            // in two distinct List<T> instances are unequal. Start and End compare by ticks only,
            // so Utc and Local values with the same ticks count as equal.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.ItemReference>>.Default.Equals(ItemReferences, other.ItemReferences) && global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.Equals(Start, other.Start) && global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.Equals(End, other.End));
        }
        /// <summary>Initializes a new instance of the <see cref="GetTableQueryRequest" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected GetTableQueryRequest(GetTableQueryRequest original)
        {
            // Shallow copy: a with expression shares the same ItemReferences list, so adding to
            // the copy's list also changes the original's.
            ItemReferences = original.ItemReferences;
            Start = original.Start;
            End = original.End;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="ItemReferences">The value of the ItemReferences property.</param>
        /// <param name="Start">The value of the Start property.</param>
        /// <param name="End">The value of the End property.</param>
        public void Deconstruct(out global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.ItemReference> ItemReferences, out global::System.DateTime Start, out global::System.DateTime End)
        {
            // The out order matches the constructor: ItemReferences, Start, End.
            ItemReferences = this.ItemReferences;
            Start = this.Start;
            End = this.End;
        }
    }

    /// <summary>
    /// Pairs one ItemReference with a list of TVQBase values under the JSON keys "r" and "v".
    /// Unlike the records around it, it carries no WireContractAttribute.
    /// </summary>
    public record ItemReferenceTableTVQList
    {
        /// <summary>Initializes a new instance of the <see cref="ItemReferenceTableTVQList" /> record.</summary>
        /// <param name="Reference">The initial value for the Reference property.</param>
        /// <param name="Values">The initial value for the Values property.</param>
        public ItemReferenceTableTVQList(global::Selravo.Explorer.Shared.ItemReference Reference, global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TVQBase> Values)
        {
            // Both references are stored as passed; the Values list is shared with the caller, not
            // copied.
            this.Reference = Reference;
            this.Values = Values;
        }

        [global::System.Text.Json.Serialization.JsonPropertyName("r")]
        public global::Selravo.Explorer.Shared.ItemReference Reference { get; init; }

        /// <summary>
        /// System.Text.Json serializes elements by the declared TVQBase type unless that type is
        /// set up for polymorphism, in which case members that exist only on derived types may be
        /// left out.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("v")]
        public global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TVQBase> Values { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("ItemReferenceTableTVQList");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Reference = ");
            builder.Append((object?)Reference);
            builder.Append(", Values = ");
            // Prints the list's type name, not its elements, for ordinary List<T> or array
            // instances.
            builder.Append((object?)Values);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // With two members the fold is (h(type) * k + h(Reference)) * k + h(Values). Reference
            // uses ItemReference's own hash, and Values uses the list instance's hash.
            return (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.ItemReference>.Default.GetHashCode(Reference!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TVQBase>>.Default.GetHashCode(Values!);
        }
        /// <inheritdoc />
        public virtual bool Equals(ItemReferenceTableTVQList? other)
        {
            // Values is equal only when the list's own Equals says so, which for List<T> or arrays
            // means the same instance.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.ItemReference>.Default.Equals(Reference, other.Reference) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TVQBase>>.Default.Equals(Values, other.Values));
        }
        /// <summary>Initializes a new instance of the <see cref="ItemReferenceTableTVQList" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected ItemReferenceTableTVQList(ItemReferenceTableTVQList original)
        {
            // A with copy shares both Reference and the Values list with the original.
            Reference = original.Reference;
            Values = original.Values;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Reference">The value of the Reference property.</param>
        /// <param name="Values">The value of the Values property.</param>
        public void Deconstruct(out global::Selravo.Explorer.Shared.ItemReference Reference, out global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TVQBase> Values)
        {
            Reference = this.Reference;
            Values = this.Values;
        }
    }

    /// <summary>
    /// One row: a Timestamp plus a list of TableCellValue entries, written under the JSON keys "t"
    /// and "vs".
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public record TableTranslationRow
    {
        /// <summary>Initializes a new instance of the <see cref="TableTranslationRow" /> record.</summary>
        /// <param name="Timestamp">The initial value for the Timestamp property.</param>
        /// <param name="Values">The initial value for the Values property.</param>
        public TableTranslationRow(global::System.DateTime Timestamp, global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TableCellValue> Values)
        {
            // Stores the caller's list object; nothing here checks how many cells it holds.
            this.Timestamp = Timestamp;
            this.Values = Values;
        }

        /// <summary>
        /// DateTime is written in ISO 8601 form, and its Kind decides whether a Z or an offset
        /// appears.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("t")]
        public global::System.DateTime Timestamp { get; init; }

        [global::System.Text.Json.Serialization.JsonPropertyName("vs")]
        public global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TableCellValue> Values { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("TableTranslationRow");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Timestamp = ");
            // Uses the current culture's date format, so the printed row text differs between
            // machines.
            builder.Append(Timestamp.ToString());
            builder.Append(", Values = ");
            builder.Append((object?)Values);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Timestamp hashes by its ticks, and Values by the list instance's own hash.
            return (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.GetHashCode(Timestamp)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TableCellValue>>.Default.GetHashCode(Values!);
        }
        /// <inheritdoc />
        public virtual bool Equals(TableTranslationRow? other)
        {
            // Timestamps compare by ticks, ignoring Kind. Values equals only when the list's own
            // Equals agrees, so rows with copied but equal lists compare unequal.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.DateTime>.Default.Equals(Timestamp, other.Timestamp) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TableCellValue>>.Default.Equals(Values, other.Values));
        }
        /// <summary>Initializes a new instance of the <see cref="TableTranslationRow" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected TableTranslationRow(TableTranslationRow original)
        {
            // Shallow copy: a with copy that changes only Timestamp still shares the same Values
            // list.
            Timestamp = original.Timestamp;
            Values = original.Values;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Timestamp">The value of the Timestamp property.</param>
        /// <param name="Values">The value of the Values property.</param>
        public void Deconstruct(out global::System.DateTime Timestamp, out global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.TableCellValue> Values)
        {
            Timestamp = this.Timestamp;
            Values = this.Values;
        }
    }

    /// <summary>
    /// Holds a nullable double, a string and a byte Quality under the JSON keys "v", "s" and "q".
    /// By default a null Value is written as JSON null.
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public record TableCellValue
    {
        /// <summary>Initializes a new instance of the <see cref="TableCellValue" /> record.</summary>
        /// <param name="Value">The initial value for the Value property.</param>
        /// <param name="StringValue">The initial value for the StringValue property.</param>
        /// <param name="Quality">The initial value for the Quality property.</param>
        public TableCellValue(double? Value, string StringValue, byte Quality)
        {
            // No relation between Value and StringValue is enforced; both, either or neither may
            // be set.
            this.Value = Value;
            this.StringValue = StringValue;
            this.Quality = Quality;
        }

        [global::System.Text.Json.Serialization.JsonPropertyName("v")]
        public double? Value { get; init; }

        [global::System.Text.Json.Serialization.JsonPropertyName("s")]
        public string StringValue { get; init; }

        /// <summary>
        /// Quality is a byte, so only 0 to 255 fit. System.Text.Json rejects a larger or negative
        /// JSON number with an exception when reading.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("q")]
        public byte Quality { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("TableCellValue");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Value = ");
            // A null Value prints nothing after "Value = "; otherwise the number is formatted with
            // the current culture, so 1.5 may appear as "1,5".
            builder.Append(Value.ToString());
            builder.Append(", StringValue = ");
            builder.Append((object?)StringValue);
            builder.Append(", Quality = ");
            builder.Append(Quality.ToString());
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The nullable comparer hashes a null Value as 0, and Quality hashes as its own byte
            // value.
            return ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<double?>.Default.GetHashCode(Value)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(StringValue!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(Quality);
        }
        /// <inheritdoc />
        public virtual bool Equals(TableCellValue? other)
        {
            // The comparer uses double.Equals, so unlike the == operator NaN equals NaN and two
            // cells both holding double.NaN compare equal. A null Value never equals 0.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<double?>.Default.Equals(Value, other.Value) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(StringValue, other.StringValue) && global::System.Collections.Generic.EqualityComparer<byte>.Default.Equals(Quality, other.Quality));
        }
        /// <summary>Initializes a new instance of the <see cref="TableCellValue" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected TableCellValue(TableCellValue original)
        {
            // All three members are immutable values or strings, so a with copy is fully
            // independent of the original.
            Value = original.Value;
            StringValue = original.StringValue;
            Quality = original.Quality;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Value">The value of the Value property.</param>
        /// <param name="StringValue">The value of the StringValue property.</param>
        /// <param name="Quality">The value of the Quality property.</param>
        public void Deconstruct(out double? Value, out string StringValue, out byte Quality)
        {
            // The out order matches the constructor: Value, StringValue, Quality.
            Value = this.Value;
            StringValue = this.StringValue;
            Quality = this.Quality;
        }
    }

    /// <summary>
    /// Combines a list of export headers with a list of table query requests. Nothing here links an
    /// entry in one list to an entry in the other or compares their counts.
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public record GetExportQueryRequest
    {
        /// <summary>Initializes a new instance of the <see cref="GetExportQueryRequest" /> record.</summary>
        /// <param name="Headers">The initial value for the Headers property.</param>
        /// <param name="Requests">The initial value for the Requests property.</param>
        public GetExportQueryRequest(global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetExportQueryHeader> Headers, global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetTableQueryRequest> Requests)
        {
            // Both lists are kept by reference; a caller that keeps mutating them after
            // construction mutates this request too.
            this.Headers = Headers;
            this.Requests = Requests;
        }

        [global::System.Text.Json.Serialization.JsonPropertyName("headers")]
        public global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetExportQueryHeader> Headers { get; init; }

        /// <summary>
        /// Each element is a full GetTableQueryRequest, so its "r", "start" and "end" keys nest
        /// inside this "requests" array in the JSON.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("requests")]
        public global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetTableQueryRequest> Requests { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("GetExportQueryRequest");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Headers = ");
            builder.Append((object?)Headers);
            builder.Append(", Requests = ");
            // Prints only the two list type names, not the nested headers or requests.
            builder.Append((object?)Requests);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Both lists contribute instance-based hashes, so structurally equal requests built
            // from fresh lists rarely share a hash.
            return (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetExportQueryHeader>>.Default.GetHashCode(Headers!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetTableQueryRequest>>.Default.GetHashCode(Requests!);
        }
        /// <inheritdoc />
        public virtual bool Equals(GetExportQueryRequest? other)
        {
            // Both lists compare through their own Equals, so two requests built from separate but
            // identical lists compare unequal.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetExportQueryHeader>>.Default.Equals(Headers, other.Headers) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetTableQueryRequest>>.Default.Equals(Requests, other.Requests));
        }
        /// <summary>Initializes a new instance of the <see cref="GetExportQueryRequest" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected GetExportQueryRequest(GetExportQueryRequest original)
        {
            // Shallow copy: the copy and the original share both lists and every element in them.
            Headers = original.Headers;
            Requests = original.Requests;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Headers">The value of the Headers property.</param>
        /// <param name="Requests">The value of the Requests property.</param>
        public void Deconstruct(out global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetExportQueryHeader> Headers, out global::System.Collections.Generic.IList<global::Selravo.Explorer.Shared.GetTableQueryRequest> Requests)
        {
            Headers = this.Headers;
            Requests = this.Requests;
        }
    }

    /// <summary>
    /// Describes one export column: Id, Title and an ItemReference, under the JSON keys "id",
    /// "title" and "r".
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    public record GetExportQueryHeader
    {
        /// <summary>Initializes a new instance of the <see cref="GetExportQueryHeader" /> record.</summary>
        /// <param name="Id">The initial value for the Id property.</param>
        /// <param name="Title">The initial value for the Title property.</param>
        /// <param name="Item">The initial value for the Item property.</param>
        public GetExportQueryHeader(string Id, string Title, global::Selravo.Explorer.Shared.ItemReference Item)
        {
            // Stored as given; Id is not checked for uniqueness across the headers of a
            // GetExportQueryRequest.
            this.Id = Id;
            this.Title = Title;
            this.Item = Item;
        }

        [global::System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; init; }

        [global::System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; init; }

        /// <summary>
        /// Uses "r", the same key GetTableQueryRequest uses for its list and
        /// ItemReferenceTableTVQList uses for its single reference, so "r" maps to a different
        /// shape in each record.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("r")]
        public global::Selravo.Explorer.Shared.ItemReference Item { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("GetExportQueryHeader");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append((object?)Id);
            builder.Append(", Title = ");
            builder.Append((object?)Title);
            builder.Append(", Item = ");
            builder.Append((object?)Item);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Three members fold as ((h(type) * k + h(Id)) * k + h(Title)) * k + h(Item), with
            // null strings contributing 0.
            return ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Id!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Title!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.ItemReference>.Default.GetHashCode(Item!);
        }
        /// <inheritdoc />
        public virtual bool Equals(GetExportQueryHeader? other)
        {
            // Id and Title compare ordinally and case-sensitively; Item compares through
            // ItemReference's own Equals.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Id, other.Id) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Title, other.Title) && global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.ItemReference>.Default.Equals(Item, other.Item));
        }
        /// <summary>Initializes a new instance of the <see cref="GetExportQueryHeader" /> record.</summary>
        /// <param name="original">The instance to copy.</param>
        protected GetExportQueryHeader(GetExportQueryHeader original)
        {
            // Strings are immutable, but the ItemReference object is shared between the copy and
            // the original.
            Id = original.Id;
            Title = original.Title;
            Item = original.Item;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="Id">The value of the Id property.</param>
        /// <param name="Title">The value of the Title property.</param>
        /// <param name="Item">The value of the Item property.</param>
        public void Deconstruct(out string Id, out string Title, out global::Selravo.Explorer.Shared.ItemReference Item)
        {
            Id = this.Id;
            Title = this.Title;
            Item = this.Item;
        }
    }

    /// <summary>
    /// Sealed and carries both MessagePack keys and JSON names. MessagePackObject(false) maps
    /// members by their Key attributes, and string keys make MessagePack write a map keyed "t" and
    /// "vs", matching the JSON names.
    /// </summary>
    [global::Selravo.Core.UI.Contracts.WireContractAttribute]
    [global::MessagePack.MessagePackObject(false)]
    public sealed record TableRowBatch
    {
        /// <summary>Initializes a new instance of the <see cref="TableRowBatch" /> record.</summary>
        /// <param name="T">The initial value for the T property.</param>
        /// <param name="Vs">The initial value for the Vs property.</param>
        public TableRowBatch(long[] T, global::Selravo.Explorer.Shared.Cell[][] Vs)
        {
            // Both arrays are stored as passed, not copied; their lengths are not compared here.
            this.T = T;
            this.Vs = Vs;
        }

        /// <summary>
        /// Changing this Key string stops MessagePack data written with the old key from binding,
        /// just as changing the JsonPropertyName does for JSON.
        /// </summary>
        [global::MessagePack.Key("t")]
        [global::System.Text.Json.Serialization.JsonPropertyName("t")]
        public long[] T { get; init; }

        [global::MessagePack.Key("vs")]
        [global::System.Text.Json.Serialization.JsonPropertyName("vs")]
        public global::Selravo.Explorer.Shared.Cell[][] Vs { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("TableRowBatch");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("T = ");
            // Arrays print as their type names, for example System.Int64[], never as their
            // contents.
            builder.Append((object?)T);
            builder.Append(", Vs = ");
            builder.Append((object?)Vs);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Array hashes are reference-based, so two batches with identical contents in separate
            // arrays usually hash differently.
            return (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<long[]>.Default.GetHashCode(T!)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.Cell[][]>.Default.GetHashCode(Vs!);
        }
        /// <inheritdoc />
        public bool Equals(TableRowBatch? other)
        {
            // Arrays compare by reference, so two batches deserialized from the same bytes are
            // unequal even though every element matches.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<long[]>.Default.Equals(T, other.T) && global::System.Collections.Generic.EqualityComparer<global::Selravo.Explorer.Shared.Cell[][]>.Default.Equals(Vs, other.Vs));
        }
        /// <summary>
        /// Private copy constructor used by with expressions. The arrays are shared, so writing to
        /// copy.T[0] also changes the original's T[0].
        /// </summary>
        private TableRowBatch(TableRowBatch original)
        {
            T = original.T;
            Vs = original.Vs;
        }

        /// <summary>Deconstructs the record into its constituent properties.</summary>
        /// <param name="T">The value of the T property.</param>
        /// <param name="Vs">The value of the Vs property.</param>
        public void Deconstruct(out long[] T, out global::Selravo.Explorer.Shared.Cell[][] Vs)
        {
            // The out order matches the constructor: T, then Vs.
            T = this.T;
            Vs = this.Vs;
        }
    }
}
