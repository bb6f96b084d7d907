using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.Infrastructure.DataStore;

/// <summary>
/// Each Write call reads only the last row of the incoming grid and stores it into the owning
/// entity's cell, then publishes a value change and a watermark advance for that cell.
/// </summary>
public sealed class BoundColumnWriter : IBoundColumnWriter {
	private readonly ILogger<BoundColumnWriter> _log;
	private readonly IPropertyChangeBus _bus;

	// One warn-once flag per (BindingPath, ComponentId, ColumnName). A streamed binding re-observes the same data every poll; a
	// mismatch between the declared property and the tag's shape must surface exactly once, not per poll cycle. The shape
	// mismatch uses ShapeKey as its column name, which no tag can emit, so it cannot collide with a conversion failure.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<(string BindingPath, int ComponentId, string Column), byte>
		_warned = new();

	// Warn-once key for the tag-shape mismatch. NUL is unrepresentable in an observed column name on the wire.
	private const string ShapeKey = "\0shape";

	public BoundColumnWriter(ILogger<BoundColumnWriter> log, IPropertyChangeBus bus) {
		_log = log;
		_bus = bus;
	}

	public void Write(BoundPropertyDescriptor descriptor, CompoundRowSet rows, long asOfT) {
		ArgumentNullException.ThrowIfNull(descriptor);
		ArgumentNullException.ThrowIfNull(rows);
		// An empty grid writes and publishes nothing, so subscribers never see a watermark move
		// without a value.
		if (rows.RowCount == 0) return;

		var c = descriptor.Cached;
		var world = c.World;

		// An entity id outside [0, EntityCount) is skipped at debug level rather than thrown, so a
		// stale descriptor does not stop the other writes.
		if (descriptor.OwningEntityId < 0 || descriptor.OwningEntityId >= world.EntityCount) {
			_log.LogDebug(
				"BoundColumnWriter: entity {EntityId} not found in cached world {Branch}/{Domain}; skipping write for {Label}.",
				descriptor.OwningEntityId, c.Branch, c.Domain, descriptor.DiagnosticLabel);
			return;
		}

		var (archetype, localRow) = world.GetEntity(descriptor.OwningEntityId);

		// Values are published at the instant the caller observed them.
		long publishT = asOfT;
		// The generation is read once, so every publish from this call carries the same world
		// generation.
		long generation = world.Generation;

		if (descriptor.Binding is null) {
			WriteScalar(archetype, localRow, descriptor, rows, publishT, generation);
			return;
		}

		// Compound descriptor: write each reached leaf column and skip missing ones. Each written leaf publishes its own
		// value, then one value for the whole compound follows.
		WriteCompound(archetype, localRow, descriptor, rows, publishT, generation);
	}

	// Writes a primitive-typed descriptor. When the tag emits several columns, the one named "Value" is taken, otherwise
	// the first column.
	private void WriteScalar(
		Archetype archetype, int row,
		BoundPropertyDescriptor descriptor, CompoundRowSet rows,
		long publishT, long generation) {

		if (rows.Columns.Length == 0) return;
		int lastRow = rows.RowCount - 1;

		var column = archetype.GetColumnUntyped(descriptor.ComponentId);
		// Defensive: schema drifted between cache build and Refresh tick. Skip rather than crash.
		if (column is null) {
			_log.LogDebug(
				"BoundColumnWriter: archetype '{Archetype}' has no column for componentId {ComponentId}; skipping.",
				archetype.Name, descriptor.ComponentId);
			return;
		}

		var col = rows.Columns[0];
		if (rows.Columns.Length > 1) {
			// A compound-shaped tag bound to a scalar property: prefer the column named Value.
			var value = Array.Find(rows.Columns, c => string.Equals(CompoundRowSetHelpers.GetColumnName(c), "Value", StringComparison.Ordinal));
			col = value ?? col;

			// The shape warning is keyed on ShapeKey, so it fires once per binding and component
			// even if the taken column later fails conversion and warns under its own name.
			if (WarnFirst(descriptor.BindingPath, descriptor.ComponentId, ShapeKey)) {
				_log.LogWarning(
					"Binding path '{BindingPath}' (property {Property}, {Label}): the tag emits a compound with columns [{Columns}] but the property is scalar. Column '{Taken}' was taken. Range the property as the compound's data type, or bind a scalar tag.",
					descriptor.BindingPath, descriptor.PropertyUri, descriptor.DiagnosticLabel,
					string.Join(", ", rows.Columns.Select(CompoundRowSetHelpers.GetColumnName)),
					CompoundRowSetHelpers.GetColumnName(col));
			}
		}

		// On a failed conversion nothing is published, so subscribers keep the previous value and
		// watermark.
		if (!TrySetCell(column, row, ExtractRawCell(col, lastRow),
			descriptor.Cached.World.TryGetColumnXsdRange(archetype, descriptor.ComponentId), descriptor, CompoundRowSetHelpers.GetColumnName(col), out var stored)) return;

		PublishLeaf(descriptor.OwningEntityId, descriptor.ComponentId, publishT, stored, generation);
	}

	private bool WarnFirst(string bindingPath, int componentId, string column) =>
		_warned.TryAdd((bindingPath, componentId, column), 0);

	// Convert a cell to the column's declared range type before storing, and store the converted value. A conversion that
	// cannot represent the value - a string in a long range - warns once and leaves the cell unchanged.
	private bool TrySetCell(IColumn column, int row, object? raw, string? xsdRange, BoundPropertyDescriptor descriptor, string columnName, out object? stored) {
		stored = null;
		try {
			var value = raw;
			// A null raw value or a column without a declared range is stored as is. A coercion
			// that returns null also falls back to the raw value.
			if (raw is not null && xsdRange is not null)
				value = Selravo.Atlas.Shared.Model.XsdCoercion.ToColumn(raw, xsdRange) ?? raw;
			column.SetBoxed(row, value);
			stored = value;
			return true;
		} catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) {
			if (WarnFirst(descriptor.BindingPath, descriptor.ComponentId, columnName)) {
				_log.LogWarning(
					"Binding path '{BindingPath}' (property {Property}, {Label}): value {Value} ({ClrType}) in column '{Column}' cannot be stored in range {Range}; the cell is left unchanged. Change the property's range or the source.",
					descriptor.BindingPath, descriptor.PropertyUri, descriptor.DiagnosticLabel,
					raw, raw?.GetType().Name, columnName, xsdRange ?? "(none)");
			}
			return false;
		}
	}

	private void WriteCompound(
		Archetype archetype, int row,
		BoundPropertyDescriptor descriptor, CompoundRowSet rows,
		long publishT, long generation) {

		var binding = descriptor.Binding!;
		int lastRow = rows.RowCount - 1;
		// Keyed by leaf component id, so it holds only the leaves that were actually stored in
		// this call.
		var valuesByCompId = new Dictionary<int, object?>(binding.LeafPathToCompId.Count);

		for (int i = 0; i < rows.Columns.Length; i++) {
			var col = rows.Columns[i];
			var name = CompoundRowSetHelpers.GetColumnName(col);
			// Only leaf paths the descriptor cares about. Extras (debug columns a tag might emit) are ignored.
			if (!binding.LeafPathToCompId.TryGetValue(name, out var compId)) continue;

			// Defensive: schema mismatch between cache build and tick. Skip the column rather than crash.
			var leafCol = archetype.GetColumnUntyped(compId);
			if (leafCol is not null && TrySetCell(leafCol, row, ExtractRawCell(col, lastRow), descriptor.Cached.World.TryGetColumnXsdRange(archetype, compId), descriptor, name, out var stored)) {
				PublishLeaf(descriptor.OwningEntityId, compId, publishT, stored, generation);
				// The compound snapshot holds the converted values, the same ones published per
				// leaf, and never the raw cells.
				valuesByCompId[compId] = stored;
			}
		}

		// One publish of the assembled whole-compound value. Only published when we advanced at least one leaf.
		if (valuesByCompId.Count > 0) {
			// The whole-compound events are published after all leaf events, under the
			// descriptor's own ComponentId, not a leaf's.
			_bus.Publish(new PropertyValueChanged(descriptor.OwningEntityId, descriptor.ComponentId,
				publishT, new CompoundLeafSnapshot(valuesByCompId)) { WorldGeneration = generation });
			_bus.Publish(new PropertyWatermarkAdvanced(descriptor.OwningEntityId, descriptor.ComponentId, publishT) { WorldGeneration = generation });
		}
	}

	private void PublishLeaf(int entityId, int componentId, long publishT, object? value, long generation) {
		// The value change is published before the watermark advance, so a subscriber that sees
		// the watermark has already been given the value.
		_bus.Publish(new PropertyValueChanged(entityId, componentId, publishT, value) { WorldGeneration = generation });
		_bus.Publish(new PropertyWatermarkAdvanced(entityId, componentId, publishT) { WorldGeneration = generation });
	}

	// Atlas columns are typed; cast to the right column type and read by row offset.
	private static object? ExtractRawCell(Column col, int row) {
		if (CompoundRowSetHelpers.IsNullAt(col, row)) return null;
		return col switch {
			DoubleColumn d   => d.Values[row],
			LongColumn l     => l.Values[row],
			StringColumn s   => s.Values[row],
			BoolColumn b     => b.Values[row],
			DateTimeColumn t => t.Ticks[row],
			FloatColumn f    => f.Values[row],
			IntColumn i      => i.Values[row],
			_                => throw new InvalidOperationException("Unhandled column type: " + col.GetType().Name)
		};
	}
}
