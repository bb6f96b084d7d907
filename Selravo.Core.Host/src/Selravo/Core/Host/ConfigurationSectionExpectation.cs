/*
 * Names a configuration section and, optionally, the child keys read under it.
 */
namespace Selravo.Core.Host;

public sealed record ConfigurationSectionExpectation(
    string Path,
    IReadOnlyList<string>? RecognisedChildren = null);
