/*
 * Messages announcing that a compiled world was cached, or that a domain on a branch was
 * invalidated.
 */
namespace Selravo.Atlas.Infrastructure.Compilation;

public sealed record WorldStored(CachedWorld Cached);

public sealed record WorldInvalidated(string Branch, string Domain);
