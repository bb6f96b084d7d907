namespace Selravo.Collector.Abstractions;

/// <summary>
/// Raised when metadata placeholder resolution encounters an unrecognised source prefix
/// inside a <c>[[source:key]]</c> placeholder. This indicates a configuration error that
/// must be fixed before the collector can operate correctly; the exception carries the
/// offending field name, raw value, and prefix so error reporting can surface exactly
/// which setting needs attention.
/// </summary>
public sealed class MetadataPlaceholderException : FormatException
{
    /// <summary>
    /// Initialises a new instance with the configuration-error details used to build the
    /// exception message.
    /// </summary>
    public MetadataPlaceholderException(
        string field,
        string value,
        string prefix,
        string? subscription)
        : base(BuildMessage(field, value, prefix, subscription))
    {
        Field = field;
        Value = value;
        Prefix = prefix;
        Subscription = subscription;
    }

    /// <summary>
    /// The metadata field name that carried the malformed placeholder.
    /// </summary>
    public string Field { get; }

    /// <summary>
    /// The original, unresolved placeholder value exactly as configured.
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// The unrecognised source prefix found inside the placeholder
    /// (the <c>source</c> part of <c>[[source:key]]</c>).
    /// </summary>
    public string Prefix { get; }

    /// <summary>
    /// The subscription name the field belongs to, if known; otherwise <c>null</c>.
    /// </summary>
    public string? Subscription { get; }

    /// <summary>
    /// Kept static because it runs inside the base constructor call, before any instance field is
    /// assigned.
    /// </summary>
    private static string BuildMessage(
        string field,
        string value,
        string prefix,
        string? subscription)
    {
        // Null and empty subscription names both omit the context, giving "Field 'x' has …"
        // instead of "Field 'x' in subscription  has …".
        var subscriptionContext = string.IsNullOrEmpty(subscription)
            ? string.Empty
            : $" in subscription {subscription}";

        // Lists the accepted prefixes from the same constants the resolver compares against, so
        // the message cannot drift from the check.
        return $"Field '{field}'{subscriptionContext} has unrecognised placeholder prefix '{prefix}' in value '{value}'. " +
               $"Valid prefixes are '{MetadataPlaceholders.TopicSource}' and '{MetadataPlaceholders.PayloadSource}'.";
    }
}
