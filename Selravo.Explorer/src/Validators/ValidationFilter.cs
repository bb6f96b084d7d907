/*
 * Endpoint filters run a FluentValidation validator before the handler, either on the first
 * argument of type T or on each element of a list argument. Failures become a 422 validation
 * problem keyed by property name, and list failures are prefixed with the element index. When
 * there is no matching argument or no failure, the handler runs unchanged.
 */
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Selravo.Explorer.Validators;

internal sealed class ValidationFilter<T> : IEndpointFilter where T : class
{
    private readonly IValidator<T> _validator;

    public ValidationFilter (IValidator<T> validator) => _validator = validator;

    public async ValueTask<object?> InvokeAsync (EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // Only the first argument of type T is validated; when none is bound, the filter does
        // nothing.
        T? arg = context.Arguments.OfType<T> ().FirstOrDefault ();

        if (arg == null)
        {
            return await next (context);
        }

        FluentValidation.Results.ValidationResult result = await _validator.ValidateAsync (arg, context.HttpContext.RequestAborted);

        if (!result.IsValid)
        {
            // Failures on the same property are merged, so two messages on Name become one key
            // with a two-element array.
            Dictionary<string, string[]> errors = result.Errors
                .GroupBy (e => e.PropertyName)
                .ToDictionary (g => g.Key, g => g.Select (e => e.ErrorMessage).ToArray ());

            return Results.ValidationProblem (errors, statusCode: 422);
        }

        return await next (context);
    }
}

/// <summary>
/// Validates a request body that is a collection of typed objects. Every element
/// is validated against <typeparamref name="T"/>; failures from each element are
/// re-keyed with their collection index so the response identifies the failing line.
/// </summary>
internal sealed class ValidationListFilter<T> : IEndpointFilter where T : class
{
    private readonly IValidator<T> _validator;

    public ValidationListFilter (IValidator<T> validator) => _validator = validator;

    public async ValueTask<object?> InvokeAsync (EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // A read-only list that is not also an IList<T> ends up null here and is passed through
        // without validation.
        IList<T>? list = context.Arguments.OfType<IList<T>> ().FirstOrDefault ()
                      ?? context.Arguments.OfType<IReadOnlyList<T>> ().FirstOrDefault () as IList<T>;

        if (list == null)
        {
            return await next (context);
        }

        CancellationToken ct = context.HttpContext.RequestAborted;

        Dictionary<string, List<string>> allErrors = new ();

        // Elements are validated one at a time in order, and every element is checked before the
        // response so that all failures are reported together.
        for (int i = 0; i < list.Count; i++)
        {
            FluentValidation.Results.ValidationResult result = await _validator.ValidateAsync (list[i], ct);

            if (!result.IsValid)
            {
                foreach (FluentValidation.Results.ValidationFailure failure in result.Errors)
                {
                    // For example, a failure on Name in the third element is keyed "[2].Name".
                    string key = $"[{i}].{failure.PropertyName}";

                    if (!allErrors.TryGetValue (key, out List<string>? messages))
                    {
                        messages = [];
                        allErrors[key] = messages;
                    }

                    messages.Add (failure.ErrorMessage);
                }
            }
        }

        if (allErrors.Count > 0)
        {
            return Results.ValidationProblem (allErrors.ToDictionary (kv => kv.Key, kv => kv.Value.ToArray ()), statusCode: 422);
        }

        return await next (context);
    }
}

internal static class ValidationFilterExtensions
{
    /// <summary>
    /// The filter takes IValidator&lt;T&gt; through its constructor, so a validator for T must be
    /// registered for the endpoint to work.
    /// </summary>
    public static RouteHandlerBuilder ValidateBody<T> (this RouteHandlerBuilder builder) where T : class =>
        builder.AddEndpointFilter<ValidationFilter<T>> ();

    public static RouteHandlerBuilder ValidateBodyList<T> (this RouteHandlerBuilder builder) where T : class =>
        builder.AddEndpointFilter<ValidationListFilter<T>> ();
}
