/*
 * Holds one query run's microsecond timings for parse-and-analyze, plan, execute and total, along
 * with allocated bytes, GC counts, row count and world size, and condenses them into a one-line
 * text summary.
 */
namespace Selravo.Atlas.QueryEngine.Results;

public sealed class QueryProfile
{
    public string Cypher { get; set; } = "";
    public int ResultRowCount { get; set; }
    public long ParseAnalyzeUs { get; set; }
    public long PlanUs { get; set; }
    public long ExecuteUs { get; set; }
    public long TotalUs { get; set; }
    public long AllocatedBytes { get; set; }
    public int Gen0Collections { get; set; }
    public int Gen1Collections { get; set; }
    public int Gen2Collections { get; set; }
    public int WorldEntityCount { get; set; }
    public int WorldEdgeCount { get; set; }

    public string ToSummaryLine()
    {
        var allocStr = AllocatedBytes switch
        {
            >= 1_048_576 => $"{AllocatedBytes / 1_048_576.0:F1} MB",
            >= 1_024 => $"{AllocatedBytes / 1_024.0:F0} KB",
            _ => $"{AllocatedBytes} B"
        };
        // Fixed widths right-align the numbers so that stacked lines line up; the Gen1 and Gen2
        // counts and the world size are left out.
        return $"{TotalUs,7} us | Parse: {ParseAnalyzeUs,5} | Plan: {PlanUs,5} | Exec: {ExecuteUs,6} | " +
               $"Alloc: {allocStr,8} | GC0: {Gen0Collections} | Rows: {ResultRowCount}";
    }
}
