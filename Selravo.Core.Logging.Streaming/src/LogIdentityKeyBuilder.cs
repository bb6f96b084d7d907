/*
 * Collects property names to copy into entries, in insertion order, rejecting blank names and
 * skipping duplicates.
 */
namespace Selravo.Core.Logging.Streaming;

public sealed class LogIdentityKeyBuilder
{
    private readonly List<string> _keys = [];

    public LogIdentityKeyBuilder Key(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            throw new ArgumentException("Identity property name must be non-empty.", nameof(propertyName));
        }

        // The check is case-sensitive, so "UserId" and "userId" are both kept.
        if (!_keys.Contains(propertyName))
        {
            _keys.Add(propertyName);
        }

        return this;
    }

    internal IReadOnlyList<string> Build()
        => _keys;
}
