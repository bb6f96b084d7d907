using System.Collections.Concurrent;

using Selravo.Atlas.Client;
using Selravo.Core.Auth;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Builds a branch/domain-scoped <see cref="Selravo.Atlas.Client.AtlasClient"/> from a
/// <see cref="AtlasSourceDetails"/> descriptor + the supported PULSE OAuth handler. The
/// <see cref="Selravo.Atlas.Client.AtlasClient"/> wraps a single base URL, so this base URL
/// is the PULSE host root (no <c>/atlas</c> suffix here).
/// </summary>
internal static class AtlasClientFactoryProvider
{
	/// <summary>PULSE host root <c>{scheme}://{host}:{port}</c> — the base the SDK client is scoped to.</summary>
	public static string ServerBaseUrl(AtlasSourceDetails details)
	{
		var scheme = details.UseTls ? "https" : "http";
		return $"{scheme}://{details.Host}:{details.Port}";
	}

	/// <summary>
	/// Produces a new <see cref="AtlasClient"/> for a given (branch, domain) pair using the
	/// caller-supplied source details and OAuth handler. The caller owns teardown (respects
	/// the SDK's one-client-per-(branch, domain) de facto contract) — typically via
	/// <see cref="AtlasClientPool"/>.
	/// </summary>
	public static AtlasClientFactory Create(AtlasSourceDetails details, PulseClientCredentialsHandler authHandler)
	{
		// The base URL is computed once per factory, so later changes to the details object do not
		// reach clients it builds.
		var serverBaseUrl = ServerBaseUrl(details);

		// The token delegate runs on each request, so every client asks the handler for its
		// current token instead of keeping one captured at creation.
		return (branch, domain) => new AtlasClient(serverBaseUrl, branch, domain,
			() => authHandler.GetTokenAsync());
	}
}

/// <summary>
/// Adapts an <see cref="AtlasClient"/>'s connection-resilience surface to the canonical
/// transport's <see cref="ILiveLink"/>: the hub already reconnects itself, so this forwards its
/// Reconnecting/Reconnected/Closed events through unchanged and maps
/// <see cref="AtlasClient.State"/> (Connected → Connected, Connecting/Reconnecting → Reconnecting,
/// otherwise Closed).
/// </summary>
internal sealed class AtlasClientLink : ILiveLink
{
	private readonly AtlasClient _client;

	public AtlasClientLink(AtlasClient client)
	{
		_client = client;
		// Each handler completes synchronously so the hub does not wait on subscribers; a
		// subscriber that throws raises its exception into the hub's event.
		client.Reconnecting += ex =>
		{
			Reconnecting?.Invoke(ex);
			return Task.CompletedTask;
		};
		client.Reconnected += _ =>
		{
			Reconnected?.Invoke();
			return Task.CompletedTask;
		};
		client.Closed += ex =>
		{
			Closed?.Invoke(ex);
			return Task.CompletedTask;
		};
	}

	/// <summary>
	/// Connecting counts as Reconnecting, so a hub that is retrying is never shown as Closed.
	/// </summary>
	public LiveLinkState State => _client.State switch
	{
		Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected => LiveLinkState.Connected,
		Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connecting or
			Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Reconnecting => LiveLinkState.Reconnecting,
		_ => LiveLinkState.Closed
	};

	public event Action<Exception?>? Reconnecting;
	public event Action? Reconnected;
	public event Action<Exception?>? Closed;

	/// <summary>
	/// Always succeeds at once, because the hub's own state and events already carry connection
	/// health.
	/// </summary>
	public Task VerifyAsync(CancellationToken cancellationToken) =>
		Task.CompletedTask;
}
