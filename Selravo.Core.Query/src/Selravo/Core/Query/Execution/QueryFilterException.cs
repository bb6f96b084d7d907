namespace Selravo.Core.Query.Execution;

/// <summary>
/// Exception thrown when a query filter operation fails.
/// </summary>
public class QueryFilterException : Exception
{
    /// <summary>
    /// The field name that caused the error, if applicable.
    /// </summary>
    public string? FieldName { get; }

    /// <summary>
    /// Creates a new query filter exception.
    /// </summary>
    public QueryFilterException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Creates a new query filter exception with a field name.
    /// </summary>
    public QueryFilterException(string message, string fieldName)
        : base(message)
    {
        // Lets callers tell which field in the query caused the failure.
        FieldName = fieldName;
    }

    /// <summary>
    /// Creates a new query filter exception with an inner exception.
    /// </summary>
    public QueryFilterException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
