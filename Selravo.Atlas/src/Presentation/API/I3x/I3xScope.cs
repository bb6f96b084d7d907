/*
 * Immutable record pairing a branch with its domains and libraries, plus a pinned flag.
 */
using System.Collections.Generic;

namespace Selravo.Atlas.Presentation.API.I3x;

public sealed record I3xScope(
    string Branch,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Libraries,
    bool IsPinned);
