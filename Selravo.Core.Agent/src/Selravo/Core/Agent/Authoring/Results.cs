/*
 * Represents an operation's outcome as either a value or an error that carries a failure category,
 * a message and an optional field name.
 */
namespace Selravo.Core.Agent.Authoring;

public sealed record AuthoringError(AuthoringFailure Kind, string Message, string? Field = null)
{
    public static AuthoringError BadRequest(string message, string? field = null)
        => new(AuthoringFailure.BadRequest, message, field);

    public static AuthoringError NotFound(string message)
        => new(AuthoringFailure.NotFound, message);

    public static AuthoringError Conflict(string message)
        => new(AuthoringFailure.Conflict, message);

    public static AuthoringError Forbidden(string message)
        => new(AuthoringFailure.Forbidden, message);

    public static AuthoringError InternalError(string message)
        => new(AuthoringFailure.InternalError, message);
}

public sealed class AuthoringResult<T>
{
    private AuthoringResult(T? value, AuthoringError? error)
    {
        Value = value;
        Error = error;
    }

    public T? Value { get; }
    public AuthoringError? Error { get; }
    /// <summary>
    /// Success depends only on Error being null, so Success called with a null or default value
    /// still counts as a success.
    /// </summary>
    public bool IsSuccess => Error is null;

    public static AuthoringResult<T> Success(T value) => new(value, null);
    public static AuthoringResult<T> Failure(AuthoringError error) => new(default, error);

    /// <summary>
    /// Lets a method that returns AuthoringResult&lt;T&gt; return an AuthoringError directly, and
    /// Value is then default.
    /// </summary>
    public static implicit operator AuthoringResult<T>(AuthoringError error) => Failure(error);
}
