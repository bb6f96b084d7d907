using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Thin seam over <see cref="AtlasV1Client"/> so tests can inject a fake/scripted client without
/// real HTTP — mirrors how <c>TapClientFactory</c> is injected for the TAP node.
/// </summary>
internal static class AtlasApiClientFactory
{
	/// <summary>
	/// Builds a new client on every call; callers own its lifetime, and nothing here caches or
	/// disposes it.
	/// </summary>
	public static IAtlasApiClient Create(AtlasSourceDetails details, PulseClientCredentialsHandler authHandler, ILogger logger) =>
		new AtlasV1Client(details, authHandler, logger);
}
