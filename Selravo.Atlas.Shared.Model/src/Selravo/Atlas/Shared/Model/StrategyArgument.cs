/*
 * A strategy argument names its parameter and position, and takes its value either from a literal
 * or from a property URI, optionally on one instance.
 */
namespace Selravo.Atlas.Shared.Model;

public record StrategyArgument(
    string ParameterName,
    int Order,
    StrategyArgumentSource Source);

public abstract record StrategyArgumentSource;

public record LiteralArgSource(object Value) : StrategyArgumentSource;

public record PropRefArgSource(string PropertyUri, string? InstanceUri = null) : StrategyArgumentSource;
