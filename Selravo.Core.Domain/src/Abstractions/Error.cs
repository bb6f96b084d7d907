/*
 * Defines error values as records, so two errors with equal key, message and type compare equal.
 * Shared errors are static fields, and per-entity errors are built by factory methods from an
 * entity name, with keys formed as "Error." plus the entity plus a suffix.
 */
namespace Selravo.Core.Domain.Abstractions;

/// <summary>
/// These defaults apply only when a second argument is passed, because a call with Key alone binds
/// to the one-parameter constructor below.
/// </summary>
public record Error(string Key, string Message = "", ErrorType ErrorCode = ErrorType.None)
{
    /// <summary>
    /// None has an empty key and ErrorType.None, marking the absence of an error.
    /// </summary>
    public static readonly Error None = new(string.Empty, "No error", ErrorType.None);
    public static readonly Error NullValue = new("Error.NullValue", "A required value was null", ErrorType.Invalid);
    public static readonly Error NotFound = new("Error.NotFound", "The requested resource was not found", ErrorType.NotFound);
    public static readonly Error InvalidInput = new("Error.InvalidInput", "Invalid input provided", ErrorType.Invalid);
    public static readonly Error ExpectedFormData = new("Error.ExpectedFormData", "Expected form data (application/x-www-form-urlencoded)", ErrorType.Invalid);
    public static readonly Error ExpectedJsonData = new("Error.ExpectedJsonData", "Expected json data (application/json)", ErrorType.Invalid);
    public static readonly Error Conflict = new("Error.Conflict", "A conflict occurred", ErrorType.Conflict);
    public static readonly Error Unauthorized = new("Error.Unauthorized", "User is not authorized", ErrorType.Unauthorized);
    public static readonly Error Forbidden = new("Error.Forbidden", "Access is forbidden", ErrorType.Forbidden);
    public static readonly Error InternalError = new("Error.Internal", "An internal error occurred", ErrorType.InternalError);

    /// <summary>
    /// Copies Key into Message and sets InternalError, so new Error("Disk.Full") has Message
    /// "Disk.Full" and ErrorCode InternalError. C# prefers this overload for one-argument calls
    /// because it needs no default parameter values.
    /// </summary>
    public Error(string Key)
        : this(Key, Key, ErrorType.InternalError)
    {
    }

    /// <summary>
    /// A null message becomes an empty string, so Message is never null here.
    /// </summary>
    public static Error StorageError(string exception) => new("Error.StorageError", exception ?? "", ErrorType.InternalError);
    /// <summary>
    /// EntityNotFound("Task", "Report") gives key "Error.TaskNotFound" and message "Task 'Report'
    /// could not be found".
    /// </summary>
    public static Error EntityNotFound (string entity, string name) => new("Error." + entity + "NotFound",entity + " '" + name + "' could not be found", ErrorType.NotFound);
    public static Error EntityNotRetrieved (string entity, string name, string message) => new("Error." + entity + "NotRetrieved", $"{entity} '{name}' could not be retrieved: {message}" , ErrorType.InternalError);
    public static Error EntityInvalidData (string entity, string name, string message) => new("Error." + entity + "InvalidData", $"{entity} '{name}' has invalid data: {message}", ErrorType.Invalid);
    public static Error EntityInvalidOperation(string entity, string message) => new("Error." + entity + "InvalidOperation", entity + " invalid operation: " + message, ErrorType.Invalid);
    public static Error EntityInvalidName(string entity, string name) => new("Error." + entity + "InvalidName", $"'{name}' is an invalid {entity} name. Please check for the use of disallowed special characters.", ErrorType.Invalid);
    public static Error EntityAlreadyExists(string entity, string name) => new("Error." + entity + "AlreadyExists", $"A {entity} named '{name}' already exists. Please choose a different name.", ErrorType.Invalid);
    public static Error EntityNotCreated(string entity, string name, string message) => new("Error." + entity + "NotCreated", $"{entity} '{name}' could not be created. {message}", ErrorType.InternalError);
    public static Error EntityNotUpdated(string entity, string name, string message) => new("Error." + entity + "NotUpdated", $"{entity} '{name}' could not be updated. {message}", ErrorType.InternalError);
    public static Error EntityNotDeleted(string entity, string name, string message) => new("Error." + entity + "NotDeleted", $"{entity} '{name}' could not be deleted. {message}", ErrorType.InternalError);
    /// <summary>
    /// The dates are formatted by string interpolation, which uses the current culture.
    /// </summary>
    public static Error PeriodNotValid(DateTime start, DateTime end) => new("Error.PeriodNotValid", $"Invalid period: Start '{start}' must precede End '{end}'", ErrorType.Invalid);
}
