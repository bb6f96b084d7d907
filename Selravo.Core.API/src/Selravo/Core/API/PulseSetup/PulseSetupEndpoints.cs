using System;
using System.Text.Json;
using System.Threading;
using Selravo.Core.Configuration;
using Selravo.Core.UI.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace Selravo.Core.API.PulseSetup;

/// <summary>
/// The onboarding wizard's APIs: read where the Pulse connection stands, and apply a
/// client secret.
/// </summary>
public static class PulseSetupEndpoints
{
    /// <summary>
    /// The wizard's route. With Pulse authentication off, it only reports
    /// <c>disabled</c>.
    /// </summary>
    public const string Route = "/app/setup/pulse";

    /// <summary>
    /// Upper bound on the length of a submitted client secret.
    /// </summary>
    private const int MaxLength = 1024;

    /// <summary>
    /// Maps the route — regardless of whether authentication is on. The wizard is
    /// reachable without login, since the very action that sets up authentication is
    /// the one a login requirement would block.
    /// </summary>
    public static IEndpointRouteBuilder MapSelravoPulseSetup(
        this IEndpointRouteBuilder app,
        IConfiguration configuration,
        string product,
        string settingsFilePath)
    {
        ArgumentNullException.ThrowIfNull(app);
        // With authentication off, only the status GET is mapped, so there is no POST to apply a
        // secret through.
        if (!PulseConnection.IsAuthEnabled(configuration))
        {
            // ExcludeFromDescription keeps the wizard routes out of the generated OpenAPI
            // document.
            app.MapGet(Route, () => Results.Ok(new PulseSetupStatusDto { State = "disabled" }))
                .AllowAnonymous()
                .ExcludeFromDescription();
            return app;
        }

        // One setup instance is built at mapping time from the root service provider and captured
        // by both handlers, so every request shares it.
        var services = app.ServiceProvider;
        var setup = new PulseClientSetup(
            configuration,
            product,
            settingsFilePath,
            services.GetRequiredService<PulseClientProbe>(),
            services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(PulseClientSetup)));

        app.MapGet(Route, async (CancellationToken ct) =>
            Results.Ok(PulseSetupStatusDto.From(await setup.GetStatusAsync(ct))))
            .AllowAnonymous()
            .ExcludeFromDescription();

        app.MapPost(Route, async (PulseSetupApplyRequest request, CancellationToken ct) =>
        {
            // Null and whitespace-only secrets trim to empty and are rejected as invalid; the
            // 1024-character limit applies after trimming, so surrounding spaces do not count
            // against it.
            var secret = request.ClientSecret?.Trim() ?? "";
            if (secret.Length is 0 or > MaxLength)
                return Results.BadRequest(new PulseSetupApplyResponse
                {
                    Outcome = "invalid",
                    Message = "Enter the client secret.",
                });

            var result = await setup.ApplyAsync(secret, ct);
            // Any outcome other than Applied or Refused reports notAllowed.
            var response = new PulseSetupApplyResponse
            {
                Outcome = result.Outcome switch
                {
                    PulseClientApplyOutcome.Applied => "applied",
                    PulseClientApplyOutcome.Refused => "refused",
                    _ => "notAllowed",
                },
                Message = result.Message,
                Status = PulseSetupStatusDto.From(result.Status),
            };

            // Status codes pair with the Outcome strings: applied 200, refused 422, anything else
            // 409, as the response class summary documents.
            return result.Outcome switch
            {
                PulseClientApplyOutcome.Applied => Results.Ok(response),
                PulseClientApplyOutcome.Refused => Results.UnprocessableEntity(response),
                _ => Results.Conflict(response),
            };
        }).AllowAnonymous()
          .ExcludeFromDescription();

        return app;
    }
}

/// <summary>
/// The wizard's read of the connection, with enum values sent as fixed strings.
/// </summary>
public sealed class PulseSetupStatusDto
{
    /// <summary><c>disabled</c>, <c>ok</c>, <c>rejected</c> or <c>unreachable</c>.</summary>
    public string State { get; init; } = "";
    /// <summary>
    /// Null optional fields are left out of the JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PulseUrl { get; init; }
    /// <summary>The camel-cased kind of source that overrides the setting, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OverriddenBy { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OverriddenKey { get; init; }
    /// <summary>
    /// The two flags are always written, even when false.
    /// </summary>
    public bool SecretConfigured { get; init; }
    public bool CanApply { get; init; }

    /// <summary>
    /// Every state other than Ok and Rejected reads as unreachable; disabled never comes from here,
    /// only from the route mapped with authentication off. Override kinds are camel-cased, so a
    /// kind named SomeKind is sent as someKind.
    /// </summary>
    internal static PulseSetupStatusDto From(PulseClientStatus s) => new()
    {
        State =  s.State switch
        {
            PulseClientState.Ok => "ok",
            PulseClientState.Rejected => "rejected",
            _ => "unreachable",
        },
        Message = s.Message,
        ClientId = s.ClientId,
        PulseUrl = s.PulseUrl,
        OverriddenBy = s.Override is { } o ? JsonNamingPolicy.CamelCase.ConvertName(o.Kind.ToString()) : null,
        OverriddenKey = s.Override?.Key,
        SecretConfigured = s.SecretConfigured,
        CanApply = s.CanApply,
    };
}

public sealed class PulseSetupApplyRequest
{
    public string? ClientSecret { get; init; }
}

/// <summary>
/// <c>Outcome</c> distinguishes "proved, written" (<c>applied</c>, 200) from "proved wrong"
/// (<c>refused</c>, 422) from "couldn't write" (<c>notAllowed</c>, 409); an empty or
/// oversized secret is <c>invalid</c> (400). Apart from <c>invalid</c>, every response
/// carries the fresh <see cref="Status"/>.
/// </summary>
public sealed class PulseSetupApplyResponse
{
    public string Outcome { get; init; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PulseSetupStatusDto? Status { get; init; }
}
