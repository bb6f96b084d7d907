/*
 * Holds one sequence as plain settable data: named field entries, timed steps with value and
 * duration strings, and tags, each list starting empty.
 */
namespace Selravo.Collector.Simulator;

public class Sequence
{
    public struct Field
    {
        public string Name { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Nullable, so an unset Wrap stays distinct from an explicit false.
        /// </summary>
        public bool? Wrap { get; set; }
    }

    public struct Step
    {
        public string Value { get; set; }
        public string Duration { get; set; }
    }
    
    public List<Field> Map { get; set; } = [];
    
    public List<Step>  Steps { get; set; } = [];
    
    public List<Tag> Tags { get; set; } = [];
}
