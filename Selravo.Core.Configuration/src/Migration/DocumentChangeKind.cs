namespace Selravo.Core.Configuration.Migration;

/// <summary>What a migration did to a document.</summary>
public enum DocumentChangeKind
{
    /// <summary>Nothing was changed.</summary>
    Unchanged = 0,

    /// <summary>Only the version header was changed.</summary>
    HeaderOnly = 1,

    /// <summary>The document's content was changed.</summary>
    Reshaped = 2,
}
