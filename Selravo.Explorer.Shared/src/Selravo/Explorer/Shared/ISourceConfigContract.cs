namespace Selravo.Explorer.Shared;

// Marker for the settings records of a source (its details and their nested
// blocks), so the shared layer can name source configuration generically.
public interface ISourceConfigContract
{
}
