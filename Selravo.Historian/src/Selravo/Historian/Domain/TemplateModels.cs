/*
 * Defines the shapes of template definitions. A calculation is a storage TagInfo that also carries
 * an expression, a map of named fields and references to dependent tags. A type groups attributes,
 * numeric type ids and a field map under an id, a name and a description.
 */
using Selravo.Storage;


namespace Selravo.Historian.Domain;


public class TemplateCalculation : TagInfo
{
    public required string Expression { get; set; }
    public Dictionary<string, TemplateReference> Dependents { get; set; } = [];
    public required Dictionary<string, TemplateField> Map { get; set; }
}



public class TemplateType
{
    public required long Id { get; set; }
    public required string Name { get; set; }
    public required string Description { get; set; }
    public Dictionary<string, TemplateReference> Attributes { get; set; }
    public Dictionary<string, long> Types { get; set; }
    public required Dictionary<string, TemplateField> Map { get; set; }
}



public struct TemplateReference
{
    public required string Tagname { get; set; }
    public string? Dataset { get; set; }
}


public struct TemplateField
{
    public required string Data { get; set; }
    public bool? Wrap { get; set; }
}
