namespace Selravo.Atlas.Infrastructure.Views;

/// <summary>Options for the saved-view store.</summary>
public sealed class ViewStoreOptions
{
    /// <summary>Root directory for view JSON files.</summary>
    public string DataDirectory { get; set; } = string.Empty;
}
