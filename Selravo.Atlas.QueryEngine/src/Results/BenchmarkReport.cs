/*
 * Collects a benchmark run's settings and world size, with one entry per named query that holds
 * every measured QueryProfile and a chosen median. It renders the report either as a Markdown page
 * with one table row per entry or as indented JSON.
 */
using System.Text;
using System.Text.Json;

namespace Selravo.Atlas.QueryEngine.Results;

public sealed class BenchmarkReport
{
    public string WorldDescription { get; init; } = "";
    public int EntityCount { get; init; }
    public int EdgeCount { get; init; }
    public int WarmupIterations { get; init; }
    public int MeasuredIterations { get; init; }
    /// <summary>
    /// Defaults to the UTC time at which the report object is created, already formatted as text,
    /// unless an initializer sets it.
    /// </summary>
    public string Timestamp { get; init; } = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");
    public List<BenchmarkEntry> Entries { get; } = new();

    public sealed class BenchmarkEntry
    {
        public string Name { get; init; } = "";
        public string Cypher { get; init; } = "";
        /// <summary>
        /// The Markdown table reads only this profile, while AllProfiles appears only in the JSON
        /// output.
        /// </summary>
        public QueryProfile MedianProfile { get; set; } = new();
        public List<QueryProfile> AllProfiles { get; } = new();
    }

    public string ToMarkdownTable()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Atlas Cypher Engine — Performance Profile");
        sb.AppendLine($"- **World**: {WorldDescription} ({EntityCount} entities, {EdgeCount} edges)");
        sb.AppendLine($"- **Date**: {Timestamp}");
        sb.AppendLine($"- **Iterations**: {WarmupIterations} warmup + {MeasuredIterations} measured (median reported)");
        sb.AppendLine();
        sb.AppendLine("| Query | Total (us) | Parse (us) | Plan (us) | Exec (us) | Alloc | GC0 | Rows |");
        sb.AppendLine("|-------|-----------|-----------|----------|----------|-------|-----|------|");
        foreach (var e in Entries)
        {
            var m = e.MedianProfile;
            // Picks the largest unit reached: 1_572_864 bytes gives "1.5 MB", 2_048 gives "2 KB"
            // (KB rounds to whole numbers), and 900 stays "900 B".
            var allocStr = m.AllocatedBytes switch
            {
                >= 1_048_576 => $"{m.AllocatedBytes / 1_048_576.0:F1} MB",
                >= 1_024 => $"{m.AllocatedBytes / 1_024.0:F0} KB",
                _ => $"{m.AllocatedBytes} B"
            };
            sb.AppendLine($"| {e.Name} | {m.TotalUs} | {m.ParseAnalyzeUs} | {m.PlanUs} | {m.ExecuteUs} | {allocStr} | {m.Gen0Collections} | {m.ResultRowCount} |");
        }
        return sb.ToString();
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        });
    }
}
