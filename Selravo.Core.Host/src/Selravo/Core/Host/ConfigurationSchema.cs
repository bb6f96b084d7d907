/*
 * Holds the key and section expectations that are checked at startup, and combines two schemas
 * into one.
 */
namespace Selravo.Core.Host;

public sealed record ConfigurationSchema(
    IReadOnlyList<ConfigurationExpectation> Keys,
    IReadOnlyList<ConfigurationSectionExpectation> Sections)
{
    public static ConfigurationSchema Empty { get; } = new(
        Array.Empty<ConfigurationExpectation>(),
        Array.Empty<ConfigurationSectionExpectation>());

    /// <summary>
    /// This schema's entries come before other's, so when a key or path appears in both ignoring
    /// case, DistinctBy keeps this one; e.g. 'A:x' here and 'a:X' in other leaves only 'A:x'.
    /// </summary>
    public ConfigurationSchema Merge(ConfigurationSchema other)
    {
        ArgumentNullException.ThrowIfNull(other);

        return new ConfigurationSchema(
            Keys.Concat(other.Keys).DistinctBy(expectation => expectation.Key, StringComparer.OrdinalIgnoreCase).ToArray(),
            Sections.Concat(other.Sections).DistinctBy(section => section.Path, StringComparer.OrdinalIgnoreCase).ToArray());
    }
}
