using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// Append-only audit log for Gage traffic.
/// </summary>
public interface IGageUsageLog
{
	/// <summary>
	/// Persisted directory for this log.
	/// </summary>
	string DirectoryPath { get; }

	/// <summary>
	/// Appends a single entry to the persisted log. Append-only — never modifies prior entries.
	/// </summary>
	/// <param name="entry">The entry to append.</param>
	/// <returns>A task representing the async operation.</returns>
	Task AppendAsync(UsageLogEntry entry);

	/// <summary>
	/// Reads every entry of the log.
	/// </summary>
	/// <returns>A task producing the entry list.</returns>
	Task<IReadOnlyList<UsageLogEntry>> ReadAllAsync();

	/// <summary>
	/// Reads every entry whose <see cref="UsageLogEntry.TimestampUtc"/> falls within
	/// <paramref name="fromUtc"/>..<paramref name="toUtc"/>.
	/// </summary>
	/// <param name="fromUtc">Start of the window.</param>
	/// <param name="toUtc">End of the window.</param>
	/// <returns>A task producing the filtered entry list.</returns>
	Task<IReadOnlyList<UsageLogEntry>> ReadRangeAsync(DateTime fromUtc, DateTime toUtc);
}
