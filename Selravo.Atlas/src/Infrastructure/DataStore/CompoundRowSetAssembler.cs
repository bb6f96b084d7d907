using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.DataStore;

// Shape a connector's grid back into compound values.
//
// Assemble builds CompoundValue[RowCount] from physical per-leaf columns. Each source name's dotted path is matched
// case-sensitively; descriptor leaves with no matching column are returned as nulls in the assembled value.
internal static class CompoundRowSetAssembler {

	// Build CompoundValue[RowCount] from a CompoundRowSet. Caller is responsible for not passing a scalar-shaped grid. A
	// descriptor leaf missing from the connector response produces null in the assembled CompoundValue and a logged
	// warning; downstream readers see the null and may apply their own defaulting policy.
	public static IReadOnlyList<CompoundValue> Assemble(
		CompoundRowSet rows,
		CompoundTypeDescriptor descriptor,
		ILogger log) {

		// An empty grid returns an empty list without logging any missing-leaf warnings.
		if (rows.RowCount == 0) return Array.Empty<CompoundValue>();

		var columnByName = new Dictionary<string, Column>(rows.Columns.Length, StringComparer.Ordinal);
		for (int i = 0; i < rows.Columns.Length; i++) {
			// If two columns have the same name, the later one wins.
			columnByName[CompoundRowSetHelpers.GetColumnName(rows.Columns[i])] = rows.Columns[i];
		}

		// One-shot warning per missing leaf for the whole batch. Per-row noise would drown the log; a single Warning line
		// names the missing leaf and the descriptor it belongs to.
		foreach (var (leafPath, _) in descriptor.EnumerateLeaves()) {
			// A leaf path such as ["Flow","Rate"] is matched against the column name "Flow.Rate".
			var dottedPath = string.Join('.', leafPath);
			if (!columnByName.ContainsKey(dottedPath)) {
				log.LogWarning(
					"Compound {Uri} leaf '{Leaf}' missing from connector response; will be null",
					descriptor.Uri, dottedPath);
			}
		}

		var result = new CompoundValue[rows.RowCount];
		for (int row = 0; row < rows.RowCount; row++) {
			result[row] = BuildRow(descriptor, columnByName, prefix: null, row);
		}
		return result;
	}

	private static CompoundValue BuildRow(
		CompoundTypeDescriptor descriptor,
		IReadOnlyDictionary<string, Column> columnByName,
		string? prefix,
		int row) {

		var fields = descriptor.Fields;
		var fieldValues = new object?[fields.Length];
		for (int i = 0; i < fields.Length; i++) {
			var f = fields[i];
			// The path builds up through nesting. A field "Rate" under prefix "Flow" becomes
			// "Flow.Rate", which is the same dotted form that Assemble checks for warnings.
			var fieldPath = prefix is null ? f.Name : prefix + "." + f.Name;
			if (f.NestedCompound is not null) {
				// A nested compound is always built, even when none of its leaves are present, so
				// the result is a compound with all-null fields and not a null field.
				fieldValues[i] = BuildRow(f.NestedCompound, columnByName, fieldPath, row);
			} else {
				fieldValues[i] = columnByName.TryGetValue(fieldPath, out var col)
					? ReadCell(col, row)
					: null;
			}
		}
		return new CompoundValue(descriptor, fieldValues);
	}

	private static object? ReadCell(Column col, int row) {
		if (CompoundRowSetHelpers.IsNullAt(col, row)) return null;
		return col switch {
			DoubleColumn d   => d.Values[row],
			LongColumn l     => l.Values[row],
			StringColumn s   => s.Values[row],
			BoolColumn b     => b.Values[row],
			DateTimeColumn t => new DateTime(t.Ticks[row], DateTimeKind.Utc),
			FloatColumn f    => f.Values[row],
			IntColumn i      => i.Values[row],
			_                => throw new InvalidOperationException("Unhandled column type: " + col.GetType().Name)
		};
	}

}
