using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Microsoft.Extensions.Configuration;

namespace Selravo.Portal.Client;

/// <summary>
/// The client credentials a standalone client uses for the licensing
/// link: one handler shared by every call so its token cache stays warm.
///
/// Disabled from configuration for as long as <c>Pulse:Auth:Enabled</c>
/// is off (see <see cref="PulseConnection.IsAuthEnabled"/>).
/// </summary>
public sealed class LicensingLinkCredentials : System.IDisposable
{
    public LicensingLinkCredentials(PulseClientCredentialsHandler handler)
    {
        // The handler is owned from here on and disposed with this object.
        Handler = handler ?? throw new System.ArgumentNullException(nameof(handler));
    }

    public PulseClientCredentialsHandler Handler { get; }

    /// <summary>
    /// Resolves the credentials from this component's <c>Pulse</c>
    /// configuration, <paramref name="defaultClientId"/> and
    /// <paramref name="tokenEndpoint"/>, or none where authentication
    /// is turned off.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="configuration"/> is <c>null</c>.</exception>
    public static ConnectionAuthResult Resolve(IConfiguration configuration, string defaultClientId, string tokenEndpoint)
    {
        System.ArgumentNullException.ThrowIfNull(configuration);

        if (!PulseConnection.IsAuthEnabled(configuration))
        {
            // Authentication off gives an explicit no-credentials result rather than an error.
            return new ConnectionAuthResult.None(null);
        }

        var settings = PulseConnection.FromConfiguration(configuration, defaultClientId);
        // Read once here: the resolver hands back this captured value, so a later change to
        // configuration is not seen by these credentials.
        var secret = settings.ClientSecret;

        return new ConnectionAuthResult.Credentials(
            new PulseCredentials
            {
                Enabled = true,
                TokenEndpoint = tokenEndpoint,
                ClientId = settings.ClientId,
                SecretResolver = () => new System.Threading.Tasks.ValueTask<string>(secret),
                SecretChangeInvalidatesCache = true,
            },
            true,
            null,
            null,
            null);
    }

    /// <summary>
    /// Cast to the base handler type so disposing goes through HttpMessageHandler.
    /// </summary>
    public void Dispose() => ((System.Net.Http.HttpMessageHandler)Handler).Dispose();
}
