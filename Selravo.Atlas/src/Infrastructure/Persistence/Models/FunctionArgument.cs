namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Represents an argument passed to a function with its value source.
/// </summary>
/// <param name="ParameterName">Name of the parameter on the function.</param>
/// <param name="Order">Order of the argument.</param>
/// <param name="ValueSource">Source of the argument value.</param>
public record FunctionArgument(
    string ParameterName,
    int Order,
    ArgumentValueSource ValueSource);
