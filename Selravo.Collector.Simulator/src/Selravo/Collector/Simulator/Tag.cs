/*
 * Describes one tag as settable data whose dictionaries and value list start empty.
 */
namespace Selravo.Collector.Simulator;

public class Tag
{
    public string Name { get; set; }
    
    public string Description { get; set; }

    public string Format { get; set; }

    public Dictionary<short, string> UOM { get; set; } = new();
    
    public Dictionary<string, string> Fields { get; set; } = new();

    /// <summary>
    /// Defaults to the string "System.Double", which typeof(double).ToString() yields.
    /// </summary>
    public string Type { get; set; } = typeof(double).ToString();
    
    public List<string> Values { get; set; } = [];
}
