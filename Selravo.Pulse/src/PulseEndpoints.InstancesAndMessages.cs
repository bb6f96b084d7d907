/*
 * Maps the Pulse HTTP endpoints for instance lookups and component message ingest, along with a
 * settings-path helper and a few small request and data types. Each instance route reads a whole
 * cached collection from IPulse, filters it in memory by the component-issued id and maps the
 * matches to DTOs behind Pulse API auth. The message route runs the ingest rule against the
 * payload and the Pulse serial first. Only a passing payload reaches ReceiveMessageAsync, which
 * hands a one-element batch to ReceiveMessagesAsync together with the UI hub, logger and optional
 * forward signal.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.Tokens;
using MediatR;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Domain.Messages;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Presentation.Mapping.Instances;
using Selravo.Pulse.Presentation.Mapping.Licenses;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;
using Selravo.Core.Certificates;
using System.Security.Cryptography;
using Selravo.Core.Configuration;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    /// <summary>
    /// Resolves the absolute path to <c>settings.config</c>. <c>Settings</c> is the configured
    /// settings directory (absolute, or relative to the working directory), resolved by
    /// <see cref="SelravoPathResolver"/>.
    /// </summary>
    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // GetFullPath anchors a relative resolver result to the process working directory at call
        // time, so the caller always gets an absolute path.
        var settingsDirectory = Path.GetFullPath(
            SelravoPathResolver.Resolve(configuration.GetValue<string>("Settings"), "Pulse", "Settings"));

        return Path.Combine(settingsDirectory, "settings.config");
    }

    public sealed record LoginRequest(string Username, string Password, bool RememberMe);
    public sealed record LoginError(string Error);

    /// <summary>
    /// Pulse API endpoints for registered Agent-component instances.
    /// The InstanceId is issued by the component.
    /// </summary>
    public static IEndpointRouteBuilder MapInstances(
        this IEndpointRouteBuilder endpoints,
        IConfiguration configuration)
    {
        // All three routes share this prefix and tag, but each route applies RequirePulseApiAuth
        // on its own, so a new route added here needs its own call.
        var group = endpoints.MapGroup("/api/instances")
            .WithTags("Instances");

        group.MapGet("/{instanceId}", async (string instanceId, IPulse pulse) =>
        {
            // The lookup loads every cached instance and scans it linearly; == is an ordinal,
            // case-sensitive match, and if ids repeat, the first one found wins.
            var all = await pulse.Instances.GetAllAsync();
            var inst = all.FirstOrDefault(i => i.InstanceId == instanceId);
            return inst is null
                ? Results.NotFound()
                : Results.Ok(InstanceDtoMapper.ToDto(inst));
        })
        .RequirePulseApiAuth(configuration)
        .Produces<InstanceDto>(200)
        .Produces(404)
        .WithSummary("Get the cached instance by its component-issued InstanceId.");

        group.MapGet("/{instanceId}/licenses", async (string instanceId, IPulse pulse) =>
        {
            var all = await pulse.Instances.GetAllAsync();
            var inst = all.FirstOrDefault(i => i.InstanceId == instanceId);
            // An unknown instance gives 404 here, while a known instance with no licenses falls
            // through to a 200 with an empty array.
            if (inst is null) return Results.NotFound();

            var licenses = await pulse.Licenses.GetAllAsync();
            var items = licenses
                .Where(l => l.InstanceId == instanceId)
                .Select(LicenseDtoMapper.ToEnvelope)
                .ToArray();

            return Results.Ok(items);
        })
        .RequirePulseApiAuth(configuration)
        .Produces<LicenseJwtDto[]>(200)
        .Produces(404)
        .WithSummary("Get the cached LicenseJwtDto bundle for an instance. Clients must verify each JWT against PortalPublicKey before trusting the contents.");

        group.MapGet("/{instanceId}/relationships", async (string instanceId, IPulse pulse) =>
        {
            // This route has no existence check, so an unknown id returns 200 with an empty array
            // rather than 404.
            var all = await pulse.InstanceRelationships.GetAllAsync();
            // Each relationship is tested once, so one whose source and target both equal the id
            // appears once rather than twice.
            var rels = all
                .Where(r => r.SourceInstanceId == instanceId || r.TargetInstanceId == instanceId)
                .Select(InstanceRelationshipDtoMapper.ToDto)
                .ToArray();

            return Results.Ok(rels);
        })
        .RequirePulseApiAuth(configuration)
        .Produces<InstanceRelationshipDto[]>(200)
        .WithSummary("Get cached relationships for an instance (both source-side and target-side).");

        return endpoints;
    }

    /// <summary>
    /// Ingests messages from components. The route allows anonymous access; the ingest rule
    /// is checked before anything is persisted or broadcast.
    /// </summary>
    public static IEndpointRouteBuilder MapMessages(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/api/messages", async (
                MessagePayloadDto payload,
                IPulse pulse,
                IHubContext<Selravo.Pulse.App.UIHub, Selravo.Pulse.App.IUIHubClient> uiHub,
                ILoggerFactory loggerFactory,
                IServiceProvider services) =>
            {
                var logger = loggerFactory.CreateLogger("PulseEndpoints.Messages");

                // Ingest rule: reject the message before any persistence or broadcast.
                var ruleFailure = Selravo.Pulse.Services.Messages.MessageIngressRule.Check(payload, pulse.Serial);
                // A null rule result counts as a pass, as does one whose IsFailure is false; only
                // an explicit failure stops the request.
                if (ruleFailure?.IsFailure == true)
                {
                    logger.LogDebug("Refused a message at ingest: {Error}", ruleFailure.Error.Key);
                    // The rule's error is turned into the HTTP response, and nothing has been
                    // stored or broadcast by this point.
                    return ruleFailure.Error.ToHttpResult();
                }

                // GetService yields null when no MessageForwardSignal is registered, which the
                // optional parameter accepts.
                await ReceiveMessageAsync(payload, pulse, uiHub, logger, services.GetService<Selravo.Pulse.Services.Messages.MessageForwardSignal>());
                // 202 is returned only after the receive call completes, so an exception thrown
                // inside it propagates instead of being acknowledged.
                return Results.Accepted();
            }
        )
        .AllowAnonymous()
        .Accepts<MessagePayloadDto>("application/json")
        .Produces(202)
        .Produces(400)
        .ExcludeFromDescription();   // component-to-component traffic, not a browser/tooling API

        return endpoints;
    }

    /// <summary>
    /// Persists an incoming message, broadcasts it to connected UI clients, and wakes the forwarder.
    /// </summary>
    internal static async Task ReceiveMessageAsync(
        MessagePayloadDto payload,
        IPulse pulse,
        IHubContext<Selravo.Pulse.App.UIHub, Selravo.Pulse.App.IUIHubClient> uiHub,
        ILogger logger,
        Selravo.Pulse.Services.Messages.MessageForwardSignal? forwardSignal = null) =>
        await ReceiveMessagesAsync(new[] { payload }, pulse, uiHub, logger, forwardSignal);

    /// <summary>
    /// Format is pfx when the query does not supply one.
    /// </summary>
    private record ExportQuery(string Format = "pfx");

    public class CodeInfo
    {
        public string UserName { get; set; }
        public string Nonce { get; set; }
        public string CodeChallenge { get; set; }
        public string CodeChallengeMethod { get; set; }
    }
}
