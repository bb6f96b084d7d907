/*
 * Two tests start a Historian host against the shared Pulse fixture. The first turns TLS on and
 * waits until the Historian's HTTPS port presents a certificate that chains to Pulse's root. It
 * then checks that an anonymous API call gets 401, that the login page redirects to Pulse's
 * authorize endpoint, and that a client-credentials token from Pulse opens the API. The second
 * starts with no secret and posts a blank, a wrong and the right secret to the setup route,
 * expecting 400, 422 and 200, with only the right one written to settings.config.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Selravo.Agent.Tests;

/// <summary>
/// Sign-in for a service through Pulse, both on their own Programs over HTTPS: the service serves the
/// certificate Pulse signs for it, sends its sign-in to Pulse and takes Pulse's client tokens on its API.
/// </summary>
[Collection(AgentCollection.Name)]
public sealed class SignInTests(AgentHost pulse)
{
    [Fact]
    public async Task A_Historian_with_sign_in_on_serves_a_Pulse_signed_certificate_sends_its_login_to_Pulse_and_takes_Pulses_tokens()
    {
        var secret = (await pulse.Pulse.Clients.GetAsync("Historian"))!.ClientSecret;
        await using var historian = new HistorianGageHost(pulse, secret, tls: true);

        // Only Pulse's root is trusted: the Historian's HTTPS port answers once certificate sync has
        // given it a certificate Pulse signed.
        using var root = X509CertificateLoader.LoadCertificate(await pulse.CreateClient().GetByteArrayAsync("/api/ca"));
        // AllowAutoRedirect is off so the login redirect's Location can be read rather than
        // followed; the chain policy trusts Pulse's root alone and does not fetch revocation
        // lists.
        using var tls = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { CertificateChainPolicy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, CustomTrustStore = { root }, RevocationMode = X509RevocationMode.NoCheck } },
        }) { BaseAddress = new Uri($"https://127.0.0.1:{historian.HttpsPort}") };
        HttpResponseMessage? anonymous = null;
        // HttpRequestException covers both a closed port and a failed TLS handshake, so retries go
        // every 200 ms for up to 100 attempts (about 20 seconds); if none succeeds, anonymous
        // stays null and the assertion below throws.
        for (var attempt = 0; anonymous is null && attempt < 100; attempt++)
        {
            try { anonymous = await tls.GetAsync("/api/datasets"); }
            catch (HttpRequestException) { await Task.Delay(200); }
        }
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous!.StatusCode);

        var login = await tls.GetAsync("/app/login");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.StartsWith($"https://127.0.0.1:{pulse.HttpsPort}/auth/authorize?client_id=Historian", login.Headers.Location!.ToString());

        // The token comes from Pulse through the client-credentials grant with the Historian's own
        // id and secret, so no browser sign-in is involved.
        var issued = await pulse.CreateClient().PostAsync("/auth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = "Historian", ["client_secret"] = secret,
        }));
        var token = (await issued.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.GetValue<string>();
        using var signedIn = new HttpRequestMessage(HttpMethod.Get, "/api/datasets") { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        Assert.Equal(HttpStatusCode.OK, (await tls.SendAsync(signedIn)).StatusCode);
    }

    [Fact]
    public async Task A_client_secret_given_on_the_setup_route_is_proved_against_Pulse_before_it_is_saved()
    {
        var secret = (await pulse.Pulse.Clients.GetAsync("Historian"))!.ClientSecret;
        await using var historian = new HistorianGageHost(pulse, clientSecret: null);
        var client = historian.CreateClient();

        // A whitespace-only secret gets 400, a well-formed but wrong one 422, so the route tells a
        // malformed request apart from a secret Pulse does not accept.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/app/setup/pulse", new { clientSecret = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsJsonAsync("/app/setup/pulse", new { clientSecret = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/app/setup/pulse", new { clientSecret = secret })).StatusCode);
        Assert.Contains(secret, File.ReadAllText(Path.Combine(historian.Root, "Settings", "settings.config")));
    }
}
