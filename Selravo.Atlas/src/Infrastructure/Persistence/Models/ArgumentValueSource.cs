namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Abstract base record for argument value sources.
/// </summary>
public abstract record ArgumentValueSource;
