namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Represents a property reference as an argument source.
/// </summary>
/// <param name="PropertyUri">URI of the property.</param>
/// <param name="InstanceUri">URI of the instance the property is referenced on.</param>
public record PropertyReferenceSource(string PropertyUri, string? InstanceUri = null) : ArgumentValueSource;
