/*
 * Drives a shared Pulse host over HTTP and checks the rules its endpoints enforce: PKCE and the
 * token endpoint, route policies, message intake and retention, user passwords and names, and Gage
 * per-client policies and usage logging. The OAuth tests follow one path: OAuthSessionAsync signs
 * a browser client in, AuthorizeAsync obtains a code from the authorize redirect, and RedeemAsync
 * exchanges it at the token endpoint. Several tests read or seed the host's stores directly
 * through host.Pulse to set up state or check what was stored.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.Tokens;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Tests;

/// <summary>The rules Pulse's jobs rest on: PKCE, the token endpoint, the policies, messages, passwords and Gage.</summary>
[Collection(PulseCollection.Name)]
public sealed class PulseRuleTests(PulseHost host)
{
    /// <summary>
    /// Both AuthorizeAsync and RedeemAsync send this value, so the redirect_uri given at redemption
    /// always matches the one the code was issued for.
    /// </summary>
    private const string Redirect = "https://localhost:4512/callback";

    /// <summary>
    /// Each tuple becomes one form pair in the order given, so a repeated key is sent twice.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>
    /// Redirects are off so the authorize endpoint's redirect stays in the response and its
    /// Location query can be read. The factory client keeps the login cookie for later calls. The
    /// login response itself is not checked, so a failed sign-in only shows up as a wrong status at
    /// authorize.
    /// </summary>
    private async Task<HttpClient> OAuthSessionAsync()
    {
        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await browser.PostAsync("/auth/login", Form(("username", "Administrator"), ("password", "selravo")));
        return browser;
    }

    /// <summary>
    /// challengeQuery is appended raw after state=s, so it must begin with "&amp;"; an empty string
    /// sends the request with no PKCE challenge at all.
    /// </summary>
    private static Task<HttpResponseMessage> AuthorizeAsync(HttpClient browser, string challengeQuery) =>
        browser.GetAsync($"/auth/authorize?response_type=code&client_id=Historian&redirect_uri={Uri.EscapeDataString(Redirect)}&state=s{challengeQuery}");

    /// <summary>
    /// A fresh client without the browser's cookie redeems the code. The client secret is read from
    /// the store on each call, so the form never carries a stale value.
    /// </summary>
    private async Task<HttpResponseMessage> RedeemAsync(string code, string verifier) =>
        await host.CreateClient().PostAsync("/auth/token", Form(("grant_type", "authorization_code"), ("client_id", "Historian"),
            ("client_secret", (await host.Pulse.Clients.GetAsync("Historian"))!.ClientSecret), ("code", code),
            ("redirect_uri", Redirect), ("code_verifier", verifier)));

    [Fact]
    public async Task PKCE_is_mandatory_S256_only_and_a_code_is_spent_by_a_wrong_verifier()
    {
        var browser = await OAuthSessionAsync();
        // 32 random bytes encode to a 43-character base64url string without padding.
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        // S256 challenge: the base64url form of the SHA-256 hash of the verifier's ASCII bytes.
        // Only the server, given the verifier later, can recompute and compare it.
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // No challenge at all is refused, and so is the plain method even when the challenge
        // equals the verifier.
        Assert.Equal(HttpStatusCode.BadRequest, (await AuthorizeAsync(browser, "")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await AuthorizeAsync(browser, $"&code_challenge={verifier}&code_challenge_method=plain")).StatusCode);

        var authorize = await AuthorizeAsync(browser, $"&code_challenge={challenge}&code_challenge_method=S256");
        var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"]!;

        Assert.Equal(HttpStatusCode.BadRequest, (await RedeemAsync(code, verifier + "x")).StatusCode);
        // The correct verifier is still refused because the failed attempt above has already used
        // up the code.
        Assert.Equal(HttpStatusCode.BadRequest, (await RedeemAsync(code, verifier)).StatusCode);
    }

    [Fact]
    public async Task The_token_endpoint_takes_basic_client_credentials_and_refuses_other_bodies_and_grants()
    {
        var secret = (await host.Pulse.Clients.GetAsync("Collector"))!.ClientSecret;
        var client = host.CreateClient();

        var basic = new HttpRequestMessage(HttpMethod.Post, "/auth/token") { Content = Form(("grant_type", "client_credentials")) };
        // Basic credentials are base64 of "Collector:secret" in UTF-8, with no client_id or secret
        // in the form.
        basic.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"Collector:{secret}")));
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(basic)).StatusCode);

        // The same credentials sent as a JSON body are refused with 415 instead of being parsed.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.PostAsJsonAsync("/auth/token",
            new { grant_type = "client_credentials", client_id = "Collector", client_secret = secret })).StatusCode);
        // Valid credentials with the password grant type still get 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/auth/token",
            Form(("grant_type", "password"), ("client_id", "Collector"), ("client_secret", secret)))).StatusCode);
    }

    [Fact]
    public async Task The_authorize_redirect_returns_the_clients_state_unchanged()
    {
        var browser = await OAuthSessionAsync();
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state contains & and =, so it must be escaped in the URL. ParseQueryString decodes
        // the redirect's copy, so equality shows the value came back intact.
        const string state = "page=2&tab=users";

        var authorize = await browser.GetAsync($"/auth/authorize?response_type=code&client_id=Historian&redirect_uri={Uri.EscapeDataString(Redirect)}" +
            $"&state={Uri.EscapeDataString(state)}&code_challenge={challenge}&code_challenge_method=S256");

        var query = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query);
        Assert.Equal(state, query["state"]);
        Assert.NotNull(query["code"]);
    }

    [Fact]
    public async Task Admin_api_routes_refuse_component_tokens_and_certificate_signing_refuses_user_tokens()
    {
        // A client-credentials token for Connect is a component token with no user behind it.
        var component = host.BearerClient(await host.ClientTokenAsync("Connect"));
        Assert.Equal(HttpStatusCode.Forbidden, (await component.GetAsync("/api/clients")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await component.GetAsync("/api/users")).StatusCode);

        var browser = await OAuthSessionAsync();
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var authorize = await AuthorizeAsync(browser, $"&code_challenge={challenge}&code_challenge_method=S256");
        var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"]!;
        // The authorization-code flow yields a token issued for the signed-in Administrator.
        var token = (await (await RedeemAsync(code, verifier)).Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.GetValue<string>();

        // Three arbitrary bytes are enough because the request is expected to be refused on the
        // token alone.
        var sign = await host.BearerClient(token).PostAsync("/api/ca/sign", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.Forbidden, sign.StatusCode);
    }

    [Fact]
    public async Task Messages_missing_a_field_malformed_or_from_a_Pulse_are_refused_and_not_stored()
    {
        // The count taken first lets the end of the test show that none of the refused payloads
        // were stored.
        var before = (await host.Pulse.Messages.GetAllAsync()).Count;
        var component = host.CreateClient();
        // In order: no product field; an instance holding a BEL control character; an instance of
        // 65 characters; a message claiming to come from the Pulse component; and an instance
        // equal to this Pulse's own serial.
        object[] refused =
        [
            new { component = "Historian", instance = "H-R", message = "Startup" },
            new { product = "Selravo", component = "Historian", instance = "H\u0007R", message = "Startup" },
            new { product = "Selravo", component = "Historian", instance = new string('H', 65), message = "Startup" },
            new { product = "Selravo", component = "Pulse", instance = "P-R", message = "Startup" },
            new { product = "Selravo", component = "Historian", instance = host.Pulse.Serial, message = "Startup" },
        ];

        foreach (var payload in refused)
            Assert.Equal(HttpStatusCode.BadRequest, (await component.PostAsJsonAsync("/api/messages", payload)).StatusCode);
        Assert.Equal(before, (await host.Pulse.Messages.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Buffered_messages_older_than_the_retention_window_are_evicted_when_a_message_arrives()
    {
        // Builds messages straight into the store with a backdated ReceivedAt, bypassing the
        // endpoint. Ages of 8 and 6 days fall on either side of the retention window.
        Message Buffered(TimeSpan age) => new()
        {
            Id = Guid.NewGuid().ToString(), ReceivedAt = DateTime.UtcNow - age,
            PayloadJson = JsonSerializer.SerializeToUtf8Bytes(new { product = "Selravo", component = "Historian", instance = "H-OLD", message = "Startup" }),
        };
        var stale = await host.Pulse.Messages.AddAsync(Buffered(TimeSpan.FromDays(8)));
        var recent = await host.Pulse.Messages.AddAsync(Buffered(TimeSpan.FromDays(6)));

        // Eviction happens on arrival, so posting a fresh message is what triggers removal of the
        // stale one.
        Assert.Equal(HttpStatusCode.Accepted, (await host.CreateClient().PostAsJsonAsync("/api/messages",
            new { product = "Selravo", component = "Historian", instance = "H-NEW", message = "Startup" })).StatusCode);

        Assert.Null(await host.Pulse.Messages.GetAsync(stale.Id));
        Assert.NotNull(await host.Pulse.Messages.GetAsync(recent.Id));
    }

    [Fact]
    public async Task Weak_passwords_are_refused_and_a_deleted_user_can_no_longer_sign_in()
    {
        var admin = await host.AdministratorAsync();
        // Each weak password breaks one rule: "Short1a" has 7 characters, "alllower123" has no
        // capital, "ALLUPPER123" has no lowercase, and "NoDigitsHere" has no digit. "Leaving123"
        // below meets all of them.
        foreach (var weak in new[] { "Short1a", "alllower123", "ALLUPPER123", "NoDigitsHere" })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/app/users",
                new { username = "weak", firstName = "W", lastName = "P", password = weak })).StatusCode);

        var created = await admin.PostAsJsonAsync("/app/users", new { username = "leaver", firstName = "L", lastName = "V", password = "Leaving123" });
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        // The reset endpoint applies the same strength rules as creation.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/app/users/{id}/reset-password", new { newPassword = "weak" })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/app/users/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().PostAsJsonAsync("/app/api/auth/login",
            new { username = "leaver", password = "Leaving123", rememberMe = false })).StatusCode);

        var self = (await host.Pulse.Users.GetAllAsync()).Single(u => u.Username == "Administrator").Id;
        // Administrator deleting its own account is forbidden, unlike deleting another user.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.DeleteAsync($"/app/users/{self}")).StatusCode);
    }

    [Fact]
    public async Task A_username_already_taken_is_refused_whatever_its_case()
    {
        var admin = await host.AdministratorAsync();
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/app/users",
            new { username = "twin", firstName = "T", lastName = "W", password = "Twinning123" })).StatusCode);

        foreach (var taken in new[] { "twin", "Twin" })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/app/users",
                new { username = taken, firstName = "O", lastName = "T", password = "Another123" })).StatusCode);
        Assert.Single(await host.Pulse.Users.GetAllAsync(), u => string.Equals(u.Username, "twin", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task A_clients_Gage_policy_refuses_a_model_outside_its_allow_list_and_calls_over_its_quota()
    {
        var admin = await host.AdministratorAsync();
        // A provider whose endpoint is a local port with no expected service. Every status
        // asserted below is decided by Pulse's policy checks, not by an upstream reply.
        await admin.PostAsJsonAsync("/app/gage/providers", new
        {
            id = "rules", displayName = "Rules", wire = 1, endpoint = "http://127.0.0.1:9", upstreamPath = "", enabled = true, apiKey = "k",
            models = new[] { new { id = "m", displayName = "M", realModelId = "m-1", fallbackEnabled = false, enabled = true, isDefault = false } },
        });
        // A limit of 1 per one-hour window is small enough that Bridge's first call is already
        // over quota. Bridge's empty allowedModels does not block the model, since it gets 429
        // rather than 403.
        Assert.True((await admin.PutAsJsonAsync("/app/gage/client-policies/Bridge", new
        {
            metrics = new Dictionary<string, object> { ["Current session"] = new { limit = 1, window = "01:00:00", policy = 2 } },
            allowedModels = Array.Empty<string>(),
        })).IsSuccessStatusCode);
        // Connect's allow list omits "rules/m", so the same request is refused as forbidden.
        Assert.True((await admin.PutAsJsonAsync("/app/gage/client-policies/Connect", new
        {
            metrics = new Dictionary<string, object>(), allowedModels = new[] { "anthropic/claude" },
        })).IsSuccessStatusCode);

        var body = new { model = "rules/m", messages = new[] { new { role = "user", content = "a question of some length" } } };
        var overQuota = await host.BearerClient(await host.ClientTokenAsync("Bridge")).PostAsJsonAsync("/api/gage/proxy/v1/chat/completions", body);
        Assert.Equal(HttpStatusCode.TooManyRequests, overQuota.StatusCode);
        var outsideAllowList = await host.BearerClient(await host.ClientTokenAsync("Connect")).PostAsJsonAsync("/api/gage/proxy/v1/chat/completions", body);
        Assert.Equal(HttpStatusCode.Forbidden, outsideAllowList.StatusCode);
        // Expecting 404 here, not 429, means an unknown model is reported before Bridge's spent
        // quota is considered.
        var unknownModel = await host.BearerClient(await host.ClientTokenAsync("Bridge")).PostAsJsonAsync("/api/gage/proxy/v1/chat/completions",
            new { model = "nobody/none" });
        Assert.Equal(HttpStatusCode.NotFound, unknownModel.StatusCode);
    }

    [Fact]
    public async Task The_Gage_subject_header_names_the_user_only_on_a_components_own_token()
    {
        var admin = await host.AdministratorAsync();
        await admin.PostAsJsonAsync("/app/gage/providers", new
        {
            id = "subject", displayName = "Subject", wire = 1, endpoint = "http://127.0.0.1:9", upstreamPath = "", enabled = true, apiKey = "k",
            models = new[] { new { id = "m", displayName = "M", realModelId = "m-1", fallbackEnabled = false, enabled = true, isDefault = false } },
        });
        var body = new { model = "subject/m", messages = new[] { new { role = "user", content = "hello" } } };

        var browser = await OAuthSessionAsync();
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var authorize = await AuthorizeAsync(browser, $"&code_challenge={challenge}&code_challenge_method=S256");
        var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"]!;
        var userToken = (await (await RedeemAsync(code, verifier)).Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.GetValue<string>();

        // Two distinct random subjects let the usage log show which header was honoured.
        var (named, other) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var component = host.BearerClient(await host.ClientTokenAsync("Atlas"));
        component.DefaultRequestHeaders.Add("X-Gage-Subject", named);
        // The proxy responses are not checked; only the entries in the usage log are asserted.
        await component.PostAsJsonAsync("/api/gage/proxy/v1/chat/completions", body);
        var user = host.BearerClient(userToken);
        user.DefaultRequestHeaders.Add("X-Gage-Subject", other);
        // The user token was issued to Historian through the authorize flow, so its usage entry
        // carries a client other than Atlas.
        await user.PostAsJsonAsync("/api/gage/proxy/v1/chat/completions", body);

        var usage = await host.Pulse.GageUsageLog.ReadAllAsync();
        Assert.Contains(usage, e => e.Model == "subject/m" && e.ClientId == "Atlas" && e.UserId == named);
        // On a user token the entry keeps no UserId, and the next assert shows the header value
        // was not taken in its place.
        Assert.Contains(usage, e => e.Model == "subject/m" && e.ClientId != "Atlas" && e.UserId is null);
        Assert.DoesNotContain(usage, e => e.UserId == other);
    }
}
