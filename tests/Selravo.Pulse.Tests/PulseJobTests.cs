/*
 * Drives a running Pulse over HTTP through the PulseHost collection fixture. host.CreateClient
 * gives anonymous clients, host.BearerClient and host.ClientTokenAsync give token-carrying ones,
 * host.AdministratorAsync gives a signed-in browser, and host.Pulse reaches the stores behind the
 * API so a test can read its inputs or check what a call left behind. Within a test the requests
 * go in order, and each step uses what the one before returned, such as a code, a token, a secret
 * or an id. The host is a collection fixture, so every test in the class talks to the same Pulse
 * and sees what earlier tests stored.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.Tokens;

namespace Selravo.Pulse.Tests;

/// <summary>One test a job of Pulse, each through its own Program.</summary>
[Collection(PulseCollection.Name)]
public sealed class PulseJobTests(PulseHost host)
{
    /// <summary>
    /// Builds an application/x-www-form-urlencoded body from key and value pairs, in the order
    /// given; a key given twice is sent twice.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    [Fact]
    public async Task A_first_run_seeds_the_component_clients_the_Administrator_and_the_Gage_defaults()
    {
        // The ids are ordered before comparing, so the store's listing order does not matter; the
        // expected list is already sorted.
        var clients = (await host.Pulse.Clients.GetAllAsync()).Select(c => c.Id).Order();
        Assert.Equal(["Atlas", "Bridge", "Collector", "Connect", "Explorer", "Historian", "Pulse"], clients);
        // Each seeded client must carry a secret, or the client-credentials grants below would
        // have nothing to present.
        Assert.All(await host.Pulse.Clients.GetAllAsync(), c => Assert.False(string.IsNullOrEmpty(c.ClientSecret)));

        // Assert.Single with a predicate fails both when the Administrator is missing and when it
        // was seeded twice.
        var administrator = Assert.Single(await host.Pulse.Users.GetAllAsync(), u => u.Username == "Administrator");
        Assert.True(administrator.IsAdministrator);

        Assert.NotNull(await host.Pulse.GageProviders.GetAsync("anthropic"));
        Assert.NotNull(await host.Pulse.GageClientPolicies.GetAsync("[default]"));
        Assert.NotNull(await host.Pulse.GageUserPolicies.GetAsync("[default]"));
    }

    [Fact]
    public async Task A_client_credentials_token_is_accepted_on_the_api_and_a_wrong_secret_is_refused()
    {
        var anonymous = host.CreateClient();
        var discovery = await anonymous.GetFromJsonAsync<JsonObject>("/auth/.well-known/openid-configuration");
        Assert.EndsWith("/auth", discovery!["issuer"]!.GetValue<string>());
        var jwks = await anonymous.GetFromJsonAsync<JsonObject>("/auth/.well-known/jwks");
        Assert.NotEmpty(jwks!["keys"]!.AsArray());

        // The same unknown instance is asked for twice: 401 without a token, then 404 with one,
        // which shows the token passed authentication and only the lookup failed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/instances/none")).StatusCode);

        var token = await host.ClientTokenAsync("Historian");
        Assert.Equal(HttpStatusCode.NotFound, (await host.BearerClient(token).GetAsync("/api/instances/none")).StatusCode);

        // A known client with a wrong secret is refused with 400 and the error code
        // invalid_request in the JSON body, not with 401.
        var refused = await anonymous.PostAsync("/auth/token",
            Form(("grant_type", "client_credentials"), ("client_id", "Historian"), ("client_secret", "not-the-secret")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("invalid_request", (await refused.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_signed_in_user_trades_a_PKCE_code_for_tokens_reads_itself_refreshes_and_revokes()
    {
        // Redirects are not followed so the 302s from login and authorize can be read; the client
        // keeps the login cookie, which is what lets authorize see a signed-in user.
        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var login = await browser.PostAsync("/auth/login",
            Form(("username", "Administrator"), ("password", "selravo"), ("return_url", "/")));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);

        // PKCE S256: the verifier is 32 random bytes in base64url, 43 characters with no padding,
        // and the challenge is the base64url SHA-256 of its ASCII bytes; only the challenge goes
        // to authorize, and the verifier follows at the token step.
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        const string redirect = "https://localhost:4512/callback";
        var authorize = await browser.GetAsync(
            $"/auth/authorize?response_type=code&client_id=Historian&redirect_uri={Uri.EscapeDataString(redirect)}" +
            $"&state=s1&nonce=n1&code_challenge={challenge}&code_challenge_method=S256");
        Assert.Equal(HttpStatusCode.Redirect, authorize.StatusCode);
        // The authorization code comes back in the query of the redirect's Location header.
        var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"]!;

        var secret = (await host.Pulse.Clients.GetAsync("Historian"))!.ClientSecret;
        // The redirect_uri must match the one sent to authorize, and the verifier must hash to the
        // challenge sent there.
        var tokens = await TokenAsync(("grant_type", "authorization_code"), ("client_id", "Historian"), ("client_secret", secret),
            ("code", code), ("redirect_uri", redirect), ("code_verifier", verifier));
        Assert.NotNull(tokens["id_token"]);

        // The access token is presented to the identity API, whose un field must name the user who
        // signed in.
        var me = await host.BearerClient(tokens["access_token"]!.GetValue<string>()).GetFromJsonAsync<JsonObject>("/identity/user/me");
        Assert.Equal("Administrator", me!["un"]!.GetValue<string>());

        // The first refresh token buys a new pair, and the later steps use only this new pair.
        var refreshed = await TokenAsync(("grant_type", "refresh_token"), ("client_id", "Historian"), ("client_secret", secret),
            ("refresh_token", tokens["refresh_token"]!.GetValue<string>()));

        // Revocation is itself an authenticated call, made with the refreshed access token, and
        // names the refreshed refresh token in a form field.
        var revoke = await host.BearerClient(refreshed["access_token"]!.GetValue<string>())
            .PostAsync("/identity/revocation", Form(("token", refreshed["refresh_token"]!.GetValue<string>())));
        Assert.Equal(HttpStatusCode.OK, revoke.StatusCode);
        // A fresh client without cookies then offers the revoked refresh token, and the grant must
        // fail with 400.
        var afterRevocation = await host.CreateClient().PostAsync("/auth/token", Form(("grant_type", "refresh_token"),
            ("client_id", "Historian"), ("client_secret", secret), ("refresh_token", refreshed["refresh_token"]!.GetValue<string>())));
        Assert.Equal(HttpStatusCode.BadRequest, afterRevocation.StatusCode);
    }

    /// <summary>
    /// Posts the fields to the token endpoint from a cookie-less client, fails the test with the
    /// response body as its message when the status is not 2xx, and returns the parsed JSON.
    /// </summary>
    private async Task<JsonObject> TokenAsync(params (string Key, string Value)[] fields)
    {
        var response = await host.CreateClient().PostAsync("/auth/token", Form(fields));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    [Fact]
    public async Task The_Administrator_signs_in_with_a_cookie_and_opens_the_admin_pages_a_wrong_password_does_not()
    {
        // The JSON login answers a wrong password with 401, and an admin page answers an anonymous
        // client with 401 rather than a redirect.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().PostAsJsonAsync("/app/api/auth/login",
            new { username = "Administrator", password = "wrong", rememberMe = false })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/app/clients")).StatusCode);

        var browser = await host.AdministratorAsync();
        // The probe answers 204 once the cookie is accepted, which shows the session holds before
        // the pages are read.
        Assert.Equal(HttpStatusCode.NoContent, (await browser.GetAsync("/app/api/auth/probe")).StatusCode);
        var clients = await browser.GetFromJsonAsync<JsonArray>("/app/clients");
        Assert.Contains(clients!, c => c!["clientId"]!.GetValue<string>() == "Collector");
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/app/overview")).StatusCode);
    }

    [Fact]
    public async Task An_administrator_adds_a_client_whose_rotated_secret_replaces_the_old_one()
    {
        var browser = await host.AdministratorAsync();
        // Creation answers 201 with the generated secret in its body; that secret is kept to show
        // it stops working after rotation.
        var created = await browser.PostAsJsonAsync("/app/clients", new
        {
            clientId = "Line7", grantTypes = new[] { "client_credentials" }, scopes = new[] { "openid" },
            redirectUris = Array.Empty<string>(), audiences = new[] { "Pulse" }, enabled = true,
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var oldSecret = (await created.Content.ReadFromJsonAsync<JsonObject>())!["clientSecret"]!.GetValue<string>();

        var rotated = await browser.PostAsync("/app/clients/Line7/rotate-secret", null);
        var newSecret = (await rotated.Content.ReadFromJsonAsync<JsonObject>())!["clientSecret"]!.GetValue<string>();
        Assert.NotEqual(oldSecret, newSecret);

        var anonymous = host.CreateClient();
        // The old secret must now be refused with 400 and the new one accepted with 200, so
        // rotation replaces the secret rather than adding one.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsync("/auth/token",
            Form(("grant_type", "client_credentials"), ("client_id", "Line7"), ("client_secret", oldSecret)))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsync("/auth/token",
            Form(("grant_type", "client_credentials"), ("client_id", "Line7"), ("client_secret", newSecret)))).StatusCode);
    }

    [Fact]
    public async Task An_administrator_adds_a_user_who_signs_in_and_changes_their_own_password()
    {
        var admin = await host.AdministratorAsync();
        var created = await admin.PostAsJsonAsync("/app/users", new
        {
            username = "operator1", firstName = "Ola", lastName = "Nordmann", password = "Start1234", isAdministrator = false,
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The returned id is what the password endpoint below is addressed by.
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();

        var user = host.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync("/app/api/auth/login",
            new { username = "operator1", password = "Start1234", rememberMe = false })).StatusCode);
        // Signed in but not an administrator gives 403, unlike the anonymous 401 seen before.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/app/clients")).StatusCode);
        // Changing one's own password needs the old one; afterwards a clean client signs in with
        // the new password to show the change took effect.
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync($"/app/users/{id}/password",
            new { oldPassword = "Start1234", newPassword = "Changed5678" })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await host.CreateClient().PostAsJsonAsync("/app/api/auth/login",
            new { username = "operator1", password = "Changed5678", rememberMe = false })).StatusCode);
    }

    [Fact]
    public async Task The_root_CA_is_served_to_anyone_and_signs_a_components_CSR()
    {
        var rootDer = await host.CreateClient().GetByteArrayAsync("/api/ca");
        using var root = X509CertificateLoader.LoadCertificate(rootDer);
        // The basic-constraints extension must mark a CA; Single also fails if the extension is
        // missing or repeated.
        Assert.True(root.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);

        // A fresh 2048-bit RSA key signs a PKCS#10 request, and only the request leaves the test.
        using var key = RSA.Create(2048);
        var csr = new CertificateRequest("CN=historian.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSigningRequest();
        var component = host.BearerClient(await host.ClientTokenAsync("Historian"));
        // Signing needs a component token; the raw CSR bytes form the body and the certificate
        // comes back as bytes.
        var signed = await component.PostAsync("/api/ca/sign", new ByteArrayContent(csr));
        Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
        using var leaf = X509CertificateLoader.LoadCertificate(await signed.Content.ReadAsByteArrayAsync());
        // An issuer that equals the root's subject ties the leaf to this CA.
        Assert.Equal(root.Subject, leaf.Issuer);
    }

    [Fact]
    public async Task Pulses_own_TLS_certificate_is_issued_by_its_root_CA_and_exported_to_the_Administrator()
    {
        var admin = await host.AdministratorAsync();
        using var root = X509CertificateLoader.LoadCertificate(await host.CreateClient().GetByteArrayAsync("/api/ca"));

        // The certificate service makes the certificate as it starts: wait for it, within a bound.
        HttpResponseMessage export;
        // Polls every 100 ms for up to 20 s; the assignment in the loop condition keeps the last
        // response, so after the deadline the assert below reports that response's status.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!(export = await admin.GetAsync("/app/certificates/download/cer")).IsSuccessStatusCode && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        using var own = X509CertificateLoader.LoadCertificate(await export.Content.ReadAsByteArrayAsync());
        Assert.Equal(root.Subject, own.Issuer);
        // The pfx export is closed to anonymous clients.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/app/certificates/download/pfx")).StatusCode);
    }

    [Fact]
    public async Task A_component_message_is_taken_in_and_listed_a_refused_kind_is_not()
    {
        var component = host.CreateClient();
        // The message is posted with no token and answers 202.
        var accepted = await component.PostAsJsonAsync("/api/messages", new
        {
            product = "Selravo", component = "Historian", instance = "HIST-MSG-1", version = "1.0", message = "Startup",
        });
        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);

        var refused = await component.PostAsJsonAsync("/api/messages", new
        {
            product = "Selravo", component = "Historian", instance = "HIST-MSG-1", version = "1.0", message = "License Deployment",
        });
        // The same shape with the License Deployment kind is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        var admin = await host.AdministratorAsync();
        var rows = await admin.GetFromJsonAsync<JsonArray>("/app/messages");
        // Exactly one row for the instance shows that the refused message was not stored beside
        // the accepted one.
        var row = Assert.Single(rows!, r => r!["instance"]?.GetValue<string>() == "HIST-MSG-1");
        var stored = await admin.GetFromJsonAsync<JsonObject>($"/app/messages/{row!["id"]!.GetValue<string>()}");
        Assert.Equal("Startup", stored!["message"]!.GetValue<string>());
        // The Portal is not reached here, so the message stays buffered for forwarding.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/app/messages/overview")).StatusCode);
        // The message is still in the store after being read through the admin pages.
        Assert.NotNull(await host.Pulse.Messages.GetAsync(row!["id"]!.GetValue<string>()));
    }

    [Fact]
    public async Task A_reporting_instance_is_registered_and_a_licence_bundle_for_it_is_refused_without_a_signing_key()
    {
        // A License Instance message is what registers HIST-LIC-1 here; the Atlas token can then
        // read the instance.
        var report = await host.CreateClient().PostAsJsonAsync("/api/messages", new
        {
            product = "Selravo", component = "Historian", instance = "HIST-LIC-1", version = "1.0", message = "License Instance",
        });
        Assert.Equal(HttpStatusCode.Accepted, report.StatusCode);

        var api = host.BearerClient(await host.ClientTokenAsync("Atlas"));
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/instances/HIST-LIC-1")).StatusCode);

        var bundle = """{"instanceId":"HIST-LIC-1","instanceType":"Historian","licenses":[{"id":"L1","jwt":"eyJhbGciOiJub25lIn0.eyJpaWQiOiJISVNULUxJQy0xIn0."}]}""";
        var import = await (await host.AdministratorAsync())
            .PostAsync("/app/instances/HIST-LIC-1/licenses/import", new StringContent(bundle, Encoding.UTF8, "application/json"));
        // The import of a bundle for that instance is refused with 400 and must leave nothing
        // behind, neither in the licence store nor in the instance's licence list; ?? [] treats a
        // null JSON body as empty.
        Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
        Assert.Empty(await host.Pulse.Licenses.GetAllAsync());
        Assert.Empty(await api.GetFromJsonAsync<JsonArray>("/api/instances/HIST-LIC-1/licenses") ?? []);
    }

    [Fact]
    public async Task The_Gage_proxy_answers_502_when_the_providers_upstream_does_not_answer_and_logs_the_call()
    {
        var admin = await host.AdministratorAsync();
        // The provider's endpoint points at a loopback port with nothing listening, so any call
        // forwarded there gets no answer.
        var provider = await admin.PostAsJsonAsync("/app/gage/providers", new
        {
            id = "local", displayName = "Local", wire = 1, endpoint = $"http://127.0.0.1:{ClosedPort()}", upstreamPath = "",
            enabled = true, apiKey = "k",
            models = new[] { new { id = "chat", displayName = "Chat", realModelId = "chat-1", fallbackEnabled = false, enabled = true, isDefault = false } },
        });
        Assert.Equal(HttpStatusCode.Created, provider.StatusCode);

        var proxy = host.BearerClient(await host.ClientTokenAsync("Explorer"));
        // Models are listed as the provider id and model id joined by a slash, and that joined
        // name is what the proxy call asks for.
        Assert.Contains("local/chat", await proxy.GetStringAsync("/api/gage/models"));
        var call = await proxy.PostAsJsonAsync("/api/gage/proxy/v1/chat/completions", new
        {
            model = "local/chat", messages = new[] { new { role = "user", content = "hello" } },
        });
        // An upstream that does not answer turns into 502 Bad Gateway for the caller.
        Assert.Equal(HttpStatusCode.BadGateway, call.StatusCode);

        var usage = await host.Pulse.GageUsageLog.ReadAllAsync();
        // The failed call is still logged, with the model, the calling client and the 502 status.
        Assert.Contains(usage, e => e.Model == "local/chat" && e.ClientId == "Explorer" && e.Status == 502);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port; the listener is stopped at
    /// once, so nothing listens there when the port is returned.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task The_dashboard_host_settings_instance_identity_and_licence_status_open_to_the_Administrator()
    {
        var admin = await host.AdministratorAsync();
        // Each page only has to answer with some 2xx; the page path is the failure message, so the
        // failing page is named.
        foreach (var page in new[] { "/app/overview", "/app/host/settings", "/app/instance", "/app/license" })
            Assert.True((await admin.GetAsync(page)).IsSuccessStatusCode, page);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/app/license")).StatusCode);
    }
}
