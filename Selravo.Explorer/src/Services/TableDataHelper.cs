/*
 * Turns per-item lists of timestamped values returned for table queries into rows aligned by
 * timestamp, and streams those rows as CSV. ConvertToRows flattens the requests' item references
 * in order and feeds each item's points into a Translations engine. It then transposes them over
 * the overall time span and maps each point to a cell. WriteCsvAsync repeats the same flattening
 * to find each header's column, so headers, requests and rows must come from the same request
 * list.
 */
using System.Globalization;
using System.Text;
using Selravo.Core.Analytics.Abstractions.Data;
using Selravo.Core.Analytics.Normalization;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

internal static class TableDataHelper
{
    /// <summary>
    /// Converts table query request/response pairs into <see cref="TableTranslationRow"/> table rows using the translations engine.
    /// </summary>
    public static IList<TableTranslationRow> ConvertToRows(
        IList<GetTableQueryRequest> requests,
        IList<ItemReferenceTableTVQList> data)
    {
        // Empty data yields no rows, even when the requests name items.
        if (data.Count == 0)
        {
            return new List<TableTranslationRow>();
        }

        // An item's position in this flattened list is the column index that WriteCsvAsync later
        // looks up.
        var orderedItems = requests.SelectMany(r => r.ItemReferences).ToList();
        var serverTranslations = new Translations();

        foreach (var item in orderedItems)
        {
            // An item with no matching result still adds an empty point list, so later items keep
            // their positions; with duplicate references, the first match wins.
            var result = data.FirstOrDefault(d => d.Reference.Equals(item));
            var points = result?.Values ?? [];

            List<IDataPoint> typedPoints = points.Select(tvq => CreateDataPoint(tvq)).Cast<IDataPoint>().ToList();

            serverTranslations.AddRetrievedPointList(typedPoints);
        }

        // The transposed rows cover the earliest start through the latest end across all requests.
        var start = requests.Min(r => r.Start);
        var end = requests.Max(r => r.End);
        var serverRows = serverTranslations.Transpose(start, end);

        return serverRows.Select(row => ConvertRow(row)).ToList();
    }

    /// <summary>
    /// Streams a properly formatted CSV response based on the header and pre-computed table translation rows.
    /// </summary>
    public static async Task WriteCsvAsync(
        Stream output,
        IList<GetExportQueryHeader> headers,
        IList<GetTableQueryRequest> requests,
        IList<TableTranslationRow> rows,
        CancellationToken ct)
    {
        var utf8NoBom = new UTF8Encoding(false);
        // A buffer size of -1 selects the default, and leaveOpen keeps the caller's stream usable
        // after the writer is disposed.
        await using var writer = new StreamWriter(output, utf8NoBom, -1, leaveOpen: true);

        var headerLine = "Timestamp," + string.Join(",", headers.Select(h => EscapeCsv(h.Title)));
        await writer.WriteLineAsync(headerLine.AsMemory(), ct);

        // A header whose item is not found gets index -1, so its column is left empty.
        var orderedItems = requests.SelectMany(r => r.ItemReferences).ToList();

        // Map header order back to translated TVQ index
        var columnIndices = headers.Select(h => orderedItems.FindIndex(i => i.Equals(h.Item))).ToList();

        var rowCount = 0;
        foreach (var row in rows)
        {
            var sb = new StringBuilder();

            sb.Append(row.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            foreach (var colIdx in columnIndices)
            {
                sb.Append(',');
                // The comma is written before this check, so every row keeps the header's column
                // count even when a cell is skipped.
                if (colIdx >= 0 && colIdx < row.Values.Count)
                {
                    var cell = row.Values[colIdx];
                    var value = cell.StringValue ??
                                cell.Value?.ToString(CultureInfo.InvariantCulture) ??
                                "";
                    // Numbers are written in invariant culture without escaping, so 1234.5 is
                    // written as 1234.5; only string values go through EscapeCsv.
                    sb.Append(cell.StringValue == null ? value : EscapeCsv(value));
                }
            }

            await writer.WriteLineAsync(sb.ToString().AsMemory(), ct);
            rowCount++;

            // Rows are flushed every 100 lines, and anything left is flushed when the writer is
            // disposed.
            if (rowCount % 100 == 0)
            {
                await writer.FlushAsync(ct);
            }
        }
    }

    private static IDataPoint CreateDataPoint(TVQBase tvq)
    {
        // A numeric value takes precedence over a string, and a point with neither becomes a
        // double point with a null value.
        if (tvq.Value.HasValue)
        {
            return new DoubleDataPoint(tvq.Timestamp, tvq.Value, tvq.Quality, false);
        }

        if (tvq.StringValue != null)
        {
            return new StringDataPoint(tvq.Timestamp, tvq.StringValue, tvq.Quality, false);
        }

        return new DoubleDataPoint(tvq.Timestamp, null, tvq.Quality, false);
    }

    private static TableTranslationRow ConvertRow(TranslationRow row)
    {
        // Other point kinds keep only their quality.
        var cells = row.Points.Select(p => p switch
        {
            IDoubleTranslationPoint dp => new TableCellValue(dp.Value, null, dp.Quality),
            IStringTranslationPoint sp => new TableCellValue(null, sp.Value, sp.Quality),
            _ => new TableCellValue(null, null, p.Quality)
        }).ToList();

        return new TableTranslationRow(row.Timestamp, cells);
    }

    internal static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Prefix formula-starting characters with a single quote to prevent spreadsheet injection
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }
}
