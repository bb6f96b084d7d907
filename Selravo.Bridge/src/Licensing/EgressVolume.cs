using System.Text;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Licensing;

/// <summary>
/// The metered size of a batch: what its rows carry, counted before any target renders them, so
/// every plug-in is metered alike. Strings count their UTF-8 bytes, numbers, times and flags their
/// binary width; each row adds its instance URI and the watermark and anchor it carries.
/// </summary>
public static class EgressVolume
{
    public static long Estimate(EgressBatch batch)
    {
        long bytes = 0;
        foreach (var row in batch.Rows.Rows)
        {
            if (row.InstanceUri is { } instanceUri)
                bytes += Encoding.UTF8.GetByteCount(instanceUri);
            if (row.Watermark is not null)
                bytes += sizeof(long);
            if (row.Anchor is not null)
                bytes += sizeof(long);
            foreach (var cell in row.Cells)
            {
                if (!cell.IsPresent || cell.IsNull || cell.Value is null)
                    continue;
                bytes += cell.Value switch
                {
                    string s => Encoding.UTF8.GetByteCount(s),
                    double or long or DateTime => 8,
                    float or int => 4,
                    bool => 1,
                    _ => Encoding.UTF8.GetByteCount(cell.Value.ToString() ?? string.Empty),
                };
            }
        }
        return bytes;
    }
}
