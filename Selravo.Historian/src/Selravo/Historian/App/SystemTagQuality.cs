namespace Selravo.Historian.App;

/// <summary>
/// Quality bucket reported for a system tag.
/// </summary>
public enum SystemTagQuality
{
    /// <summary>Value is good.</summary>
    Good = 0,
    /// <summary>Value is uncertain.</summary>
    Uncertain = 1,
    /// <summary>Value is bad.</summary>
    Bad = 2,
}
