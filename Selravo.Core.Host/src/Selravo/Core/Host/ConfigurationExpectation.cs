/*
 * Pairs one configuration key with the kind of value it must convert to.
 */
namespace Selravo.Core.Host;

public sealed record ConfigurationExpectation(string Key, ConfigurationValueKind Kind);
