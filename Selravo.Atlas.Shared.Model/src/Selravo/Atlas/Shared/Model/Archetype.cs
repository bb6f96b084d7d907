namespace Selravo.Atlas.Shared.Model
{
    public class Archetype
    {
        public int Id { get; }
        public string Name { get; }
        public int[] ComponentIds { get; } // Component types (IDs) part of this archetype

        private int _count;
        public int Count => _count;

        /// <summary>
        /// Total number of columns across this archetype that have grown at
        /// least once (Capacity > initial) since archetype construction.
        /// Surfaced via `NCallHost.GetRegionSnapshot`.
        /// </summary>
        public int ColumnsGrownCount => System.Linq.Enumerable.Count(_columns.Values, c => c.GrowthCount > 0);

        private readonly Dictionary<int, IColumn> _columns = new Dictionary<int, IColumn>();

        public Archetype(int id, string name, int[] componentIds)
        {
            Id = id;
            Name = name;
            ComponentIds = componentIds;
        }

        public void DefineColumn<T>(int componentId, int initialCapacity = 1024)
        {
            // Redefining an existing componentId replaces its column and discards any stored
            // values for it.
            _columns[componentId] = new Column<T>(initialCapacity);
        }

        public int AddEntity()
        {
            // The row index is the count before incrementing, so rows are dense from 0 and the
            // first entity gets row 0.
            int row = _count++;
            // Every defined column grows by one entry so all columns stay the same length as
            // Count; a column defined after entities exist starts shorter and is not back-filled.
            foreach (var col in _columns.Values)
            {
                col.AddEntry();
            }
            return row;
        }

        public Column<T> GetColumn<T>(int componentId)
        {
            // Throws KeyNotFoundException for an undefined component and InvalidCastException if T
            // differs from the type the column was defined with.
            return (Column<T>)_columns[componentId];
        }

        public void Set<T>(int row, int componentId, T value)
        {
            GetColumn<T>(componentId).Set(row, value);
        }

        public T Get<T>(int row, int componentId)
        {
            return GetColumn<T>(componentId).Get(row);
        }

        public bool HasColumn(int componentId)
        {
            return _columns.ContainsKey(componentId);
        }

        public IColumn? GetColumnUntyped(int componentId)
        {
            // Returns null instead of throwing, for callers that do not know the column's type or
            // whether it exists.
            return _columns.TryGetValue(componentId, out var col) ? col : null;
        }

        /// <summary>
        /// Read-only view over the property columns owned by this archetype.
        /// Used by <c>NCallHost.GetRegionSnapshot</c> to surface per-archetype
        /// column types and growth counts to external consumers without
        /// leaking the mutable dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, IColumn> Columns => _columns;
    }
}
