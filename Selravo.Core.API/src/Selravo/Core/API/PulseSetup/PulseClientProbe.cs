using System.Net;
using System.Text.Json;

namespace Selravo.Core.API.PulseSetup;

/// <summary>
/// Result of asking Pulse whether it accepts this host's client; only Rejected sends a failed
/// sign-in to the setup form.
/// </summary>
public enum PulseClientState
{
    /// <summary>Asked, and Pulse had nothing to refuse.</summary>
    Ok,

    /// <summary>Asked, and Pulse refused.</summary>
    Rejected,

    /// Could not be asked at all — the address is wrong, or the listener is down.
    Unreachable
}

/// <summary>
/// Where a setting for a refused client came from.
/// </summary>
public enum PulseClientOverrideKind
{
    /// A value the service starter supplies.
    ServiceStarter,
    /// <summary>
    /// Override sources a refused client's setting may come from, alongside the starter and unnamed
    /// sources.
    /// </summary>
    EnvironmentVariable,
    CommandLine,

    /// Set by a configuration source we could not name.
    OtherSource,

    /// Nothing was overridden, but Pulse had no settings file loaded at all.
    SettingsFileNotLoaded,
}

/// <summary>
/// Outcome of applying client settings; no member is described beyond its name.
/// </summary>
public enum PulseClientApplyOutcome
{
    Applied,
    Refused,
    NotAllowed,
}

/// <summary>
/// Asks Pulse's token endpoint whether it accepts a client, with one client-credentials request.
/// </summary>
public sealed class PulseClientProbe(HttpClient http)
{
    /// <summary>
    /// A 400, 401 or 403 answer is Pulse refusing the client; any other answer means it had
    /// nothing to refuse; no answer at all is <see cref="PulseClientState.Unreachable"/>.
    /// </summary>
    public async Task<PulseClientStatus> ProbeAsync(
        string tokenEndpoint, string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        using var form = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("grant_type", "client_credentials"),
            new KeyValuePair<string, string>("client_id", clientId),
            new KeyValuePair<string, string>("client_secret", clientSecret),
        ]);

        try
        {
            using var response = await http.PostAsync(tokenEndpoint, form, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            {
                return new PulseClientStatus { State = PulseClientState.Ok };
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new PulseClientStatus
            {
                State = PulseClientState.Rejected,
                Message = ErrorDescription(body) ?? $"Pulse refused client '{clientId}' ({(int)response.StatusCode}).",
            };
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new PulseClientStatus
            {
                State = PulseClientState.Unreachable,
                Message = $"Pulse at {tokenEndpoint} could not be reached: {ex.Message}",
            };
        }
    }

    private static string? ErrorDescription(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("error_description", out var description)
                   && description.ValueKind == JsonValueKind.String
                ? description.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
