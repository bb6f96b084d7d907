using Microsoft.AspNetCore.SignalR;

using Microsoft.AspNetCore.Authorization;

using Selravo.Pulse.Application.Gage;

using Selravo.Pulse.Domain.Instances;

using Selravo.Pulse.Domain.Licenses;

using Selravo.Pulse.Presentation.Mapping.Instances;

using Selravo.Pulse.Presentation.Mapping.Licenses;

using Selravo.Pulse.Shared.Gage;

using Selravo.Portal.Shared.Licenses;

using Selravo.Portal.Shared.Notifications;



namespace Selravo.Pulse;



public class PulseHub : Hub

{

	public PulseHub(IPulse pulse, ILogger<PulseHub> logger, PulseGageLicenseSource? license = null)

	{

		_pulse = pulse;

		_logger = logger;

		_license = license;

	}



	public override async Task OnConnectedAsync()

	{

		await Clients.Caller.SendAsync("CertificateNotification", "");

		await Clients.Caller.SendAsync("Connected", Context.ConnectionId + " has connected");

	}



	[Authorize(Policy = "ApiAccess")]

	public async Task CertificateNotificationAsync(string thumbprint)

	{

		await Clients.All.SendAsync("CertificateNotification", thumbprint);

	}



	/// <summary>
	/// Client connecting subscribes to its own instance group so future change events for that instance can be pushed.

	/// Also immediately pushes the current cached state so the dashboard renders without a separate HTTP fetch.

	/// </summary>

	[Authorize(Policy = "ApiAccess")]

	public async Task SubscribePulse(string instanceId)

	{

		await Groups.AddToGroupAsync(Context.ConnectionId, $"instance-{instanceId}");



		try

		{

			// Instance row
			List<Instance> instances = await _pulse.Instances.GetAllAsync();
			Instance? instance = instances.FirstOrDefault(i => i.InstanceId == instanceId);

			if (instance is not null)

				await Clients.Caller.SendAsync("InstanceChanged", InstanceDtoMapper.ToDto(instance), ChangeType.Updated);



			// Licenses bound to this instance
			List<License> catalogs = await _pulse.Licenses.GetAllAsync();
			List<License> bound = catalogs.Where(l => l.InstanceId == instanceId).ToList();

			foreach (License license in bound)

				await Clients.Caller.SendAsync("LicenseChanged", LicenseDtoMapper.ToEnvelope(license), ChangeType.Updated);



			// Explicit bookend so the client can drop entitlements this instance still holds from an older push.
			// A bare "LicenseChanged(Changed)" per license is additive-only - it never removes.
			if (instance is not null)

				await Clients.Caller.SendAsync("LicenseSyncComplete", new LicenseSyncCompleteDto(instanceId, bound.Select(l => l.Id).ToArray()));
		}

		catch (Exception ex)

		{

			_logger.LogWarning("SubscribePulse failed for {InstanceId}: {Error}", instanceId, ex.Message);

		}

	}



	[Authorize(Policy = "ApiAccess")]

	public Task UnsubscribePulse(string instanceId)

	{

		return Groups.RemoveFromGroupAsync(Context.ConnectionId, $"instance-{instanceId}");

	}



	// Shared catalog-channel group.
	public const string GageCatalogGroup = "gage-catalog";

	private IPulse _pulse;
	private ILogger<PulseHub> _logger;
	private PulseGageLicenseSource? _license;

	/// <summary>
	/// Client subscribes to the gage-display-model catalog channel and is immediately pushed the current catalog
	/// so it renders without a separate fetch.
	/// </summary>
	[Authorize(Policy = "ApiAccess")]
	public async Task SubscribeGageCatalog()
	{
		await Groups.AddToGroupAsync(Context.ConnectionId, GageCatalogGroup);

		try
		{

			List<Domain.Gage.GageProvider> providers = await _pulse.GageProviders.GetAllAsync();
			GageModelCatalogDto catalog = GageModelCatalogProjection.Project(providers, _license?.Current());
			await Clients.Caller.SendAsync("GageCatalogChanged", catalog);
		}
		catch (Exception ex)
		{
			_logger.LogWarning("SubscribeGageCatalog could not send the current catalog: {Error}", ex.Message);
		}

	}



	[Authorize(Policy = "ApiAccess")]
	public Task UnsubscribeGageCatalog()
	{
		return Groups.RemoveFromGroupAsync(Context.ConnectionId, GageCatalogGroup);
	}
}
