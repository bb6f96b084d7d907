namespace Selravo.Historian;

using Selravo.Storage;

/// <summary>
/// Represents a Historian instance.
/// Handles the persistence of data and events to the file system.
/// </summary>
public interface IHistorian : IDisposable
{
    /// <summary>GetSerial.</summary>
    string Serial { get; }
    /// <summary>Name.</summary>
    string Name { get; }
    /// <summary>Description.</summary>
    string Description { get; }

    /// <summary>Saves the instance details.</summary>
    /// <param name="name">The name parameter.</param>
    /// <param name="description">The description parameter.</param>
    void SaveInstanceDetails(string name, string description);

    /// <summary>GetDatasets.</summary>
    Task<List<Dataset>> GetDatasetsAsync();

    /// <summary>GetDataset.</summary>
    /// <param name="name">The name parameter.</param>
    Task<Dataset> GetDatasetAsync(string name);

    /// <summary>CreateDataset.</summary>
    /// <param name="name">The name parameter.</param>
    Task<Dataset> CreateDatasetAsync(string name);

    /// <summary>DeleteDataset.</summary>
    /// <param name="datasetName">The datasetName parameter.</param>
    /// <param name="cancellationToken">The cancellationToken parameter.</param>
    Task<bool> DeleteDatasetAsync(string datasetName, CancellationToken cancellationToken);
}

/// <summary>
/// Interface for wildcard pattern matching operations used in subscriptions and filtering.
/// Provides pattern validation and tag discovery functionality.
/// </summary>
public interface IWildcardMatcher
{
    /// <summary>
    /// Determines if a pattern contains wildcard characters (or the recursive
    /// glob token <c>**</c>). Subscription-side callers MUST treat this as a
    /// descendant-recursive match — see
    /// <see cref="Datasets.DatasetsOperations.CheckAllowedTags"/>.
    /// </summary>
    /// <param name="pattern">The pattern string to check.</param>
    /// <returns>True if the pattern contains wildcard characters.</returns>
    bool IsWildcardPattern(string pattern);

    /// <summary>
    /// Validates a wildcard pattern for MSMQ compatibility.
    /// </summary>
    /// <param name="pattern">The pattern to validate.</param>
    /// <returns>True if the pattern is valid for MSMQ.</returns>
    bool IsValidWildcardPattern(string pattern);

    /// <summary>
    /// Checks if a tag name matches a wildcard pattern.
    /// </summary>
    /// <param name="tagname">The tag name to test.</param>
    /// <param name="pattern">The wildcard pattern to match against.</param>
    /// <returns>True if the tag name matches the pattern.</returns>
    bool MatchesPattern(string tagname, string pattern);

    /// <summary>
    /// Retrieves all tags that match the specified wildcard patterns.
    /// </summary>
    /// <param name="dataset">The dataset to search within.</param>
    /// <param name="pattern">The wildcard pattern or comma-separated patterns.</param>
    /// <returns>List of matching tag names.</returns>
    Task<List<string>> GetMatchingTagsAsync(string dataset, string pattern);
}
