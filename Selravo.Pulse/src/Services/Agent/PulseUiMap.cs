/*
 * Contributes Pulse's built-in entries to a shared UI map. AddBuiltIn is handed a UiMapOptions and
 * adds a fixed set of UiElement entries to its Elements, then the UiConcept entries built by
 * Concepts to its Concepts; it reads nothing back. Each element carries an id, the product, the
 * page it belongs to, its kind, affordance, label and description, plus an optional free-text
 * precondition and an optional required role. Tab buttons go through the Nav helper, which fixes
 * the page to the wildcard scope, while page-specific controls call the UiElement constructor
 * directly. Nothing here checks for ids already present, so each call contributes the whole set
 * again.
 */
using System.Collections.Generic;
using Selravo.Core.Agent.UiMap;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// Pulse's own UI map contribution. Pulse is the fleet's identity provider, CA/PKI
/// and Gage LLM gateway, not a data product, so this map is deliberately NOT a
/// mirror of any one page: the interesting questions about Pulse are cross-cutting
/// (who can sign in, whose certificate is everyone trusting, which key is burning
/// quota) rather than "what does this grid show".
/// </summary>
/// <remarks>
/// Pulse's navigation is a set of tabs (Overview/Clients/Users/Providers/Policies/
/// Usage/Instances/Logs/Messages for an administrator; My Profile/My Gage Usage
/// otherwise), so this map flattens it into tabs and concepts.
/// </remarks>
internal static class PulseUiMap
{
    /// <summary>
    /// Passed as the product argument of every element and concept built below, including the ones
    /// made through Nav. All of Pulse's entries therefore carry the same product value, and
    /// changing it moves the whole contribution at once.
    /// </summary>
    private const string Product = "pulse";
    /// <summary>
    /// Page scope for navigation entries. Every Nav call and the API link use it instead of a named
    /// page. Every other element names the page it lives on, such as "users", "client-detail",
    /// "certificates" or "user-editor". A control that appears on one page therefore takes that
    /// page's name, not this wildcard.
    /// </summary>
    private const string Everywhere = "*";

    // The administrator role the auth policies require - duplicated here rather
    // than referenced, so this map stays a literal data contract.
    private const string Administrator = "pulse:administrator";

    /// <summary>
    /// Elements are added before concepts, and both go into collections owned by the caller. No
    /// configuration is read here, so the same entries are contributed whether or not
    /// authentication or certificate auto-management is on. Dependencies like those exist only as
    /// text in each element's Requires and description. A caller that invokes this more than once
    /// for the same options gets every entry again, because no id is compared against what the
    /// options already hold.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        // Each entry states access in two separate fields. RequiredRole is set to the
        // administrator role on management controls and left null on the self-service ones: My
        // Profile, My Gage Usage, Change password and both certificate downloads. Requires is a
        // human-readable precondition, such as which tab or editor must be open. Descriptions
        // spell out irreversible effects in capitals (NEW BROWSER TAB, OLD secret, EVERY
        // downstream component). The isAdministrator entry uses a bare id without the pulse.
        // prefix and is scoped to user-editor instead of a tab.
        options.Elements.AddRange(new[]
        {
            // --- Tab navigation ---
            Nav("pulse.nav.overview", "nav-button", "button", "Overview", "Opens the Overview dashboard - the administrator landing page: registered OAuth clients and their credentials, Gage volume, mirrored instances and licenses, the certificate, and the outbound message buffer, each linking to its own tab.", condition: "signed in as an administrator", requiredRole: Administrator),
            Nav("pulse.nav.clients", "nav-button", "button", "Clients", "Opens the Clients tab - the OAuth2 clients every other Selravo host authenticates to Pulse with.", requiredRole: Administrator),
            Nav("pulse.nav.users", "nav-button", "button", "Users", "Opens the Users tab - the local accounts Pulse authenticates operators against.", requiredRole: Administrator),
            Nav("pulse.nav.providers", "nav-button", "button", "Providers", "Opens the Gage Providers tab - the upstream LLM providers configured behind the Gage gateway.", requiredRole: Administrator),
            Nav("pulse.nav.policies", "nav-button", "button", "Policies", "Opens the Gage Policies tab - per-client and per-user rate limits, token budgets and model allow-lists.", requiredRole: Administrator),
            Nav("pulse.nav.usage", "nav-button", "button", "Usage", "Opens the Gage Usage tab - what every client and user has actually consumed through the gateway.", requiredRole: Administrator),
            Nav("pulse.nav.instances", "nav-button", "button", "Instances", "Opens the Instances tab - the deployments and licenses Portal has issued, mirrored down to this install. Read-only: Portal owns this data.", requiredRole: Administrator),
            Nav("pulse.nav.logs", "nav-button", "button", "Logs", "Opens the Logs tab - Pulse's own raw log stream.", requiredRole: Administrator),
            Nav("pulse.nav.messages", "nav-button", "button", "Messages", "Opens the Messages tab - the outbound buffer Pulse forwards to Portal.", requiredRole: Administrator),

            // The one nav item that is a link rather than a tab button: it opens
            // Pulse's API documentation in a new browser tab instead of switching
            // the current page's tab.
            new("pulse.nav.api", Product, Everywhere, "nav-item", "link", "API", "Opens Pulse's machine API Swagger documentation in a NEW BROWSER TAB. This navigates away from Pulse rather than opening a tab inside it.", RequiredRole: Administrator),

            // The non-administrator pages.
            Nav("pulse.nav.my-profile", "nav-button", "button", "My Profile", "Opens My Profile - the signed-in operator's own account: their details, linked external logins, and self-service password change. This is the landing page for anyone who is not an administrator.", condition: "signed in as a non-administrator"),
            Nav("pulse.nav.my-gage-usage", "nav-button", "button", "My Gage Usage", "Opens My Gage Usage - the signed-in operator's own effective Gage policy and how much of it they have used, without any of the admin Gage tabs.", condition: "signed in as a non-administrator"),

            // --- Users ---
            new("pulse.users.new", Product, "users", "button", "button", "Add user", "Opens the user editor to create a new local Pulse account.", Requires: "the Users tab is open", RequiredRole: Administrator),
            new("pulse.user-detail.edit", Product, "user-detail", "button", "button", "Edit", "Opens the same editor as \"Add user\", pre-filled with this user's details, for renaming or changing their administrator flag. The username itself cannot be changed once created.", Requires: "a user's detail tab is open", RequiredRole: Administrator),
            new("pulse.user-detail.reset-password", Product, "user-detail", "button", "button", "Reset password", "Sets a new password for this user WITHOUT their current one, immediately replacing their credential - use it to recover someone who is locked out. The old password stops working the moment this succeeds, and it cannot be undone.", Requires: "a user's detail tab is open, viewed by an administrator", RequiredRole: Administrator),
            new("pulse.my-profile.change-password", Product, "my-profile", "button", "button", "Change password", "Changes the signed-in operator's own password, given their current password and a new one. This is the self-service form on My Profile - a different control from an administrator's \"Reset password\" on someone else's account.", Requires: "My Profile is open (a non-administrator's own account)"),
            new("isAdministrator", Product, "user-editor", "property-editor", "switch", "Administrator", "Grants or revokes full administrator access to Pulse for this user - every management tab, every Gage admin action, every other user's password reset. Turning it off for someone signed in right now revokes their access on their next request.", Requires: "the user editor is open (Add user, or Edit on a user's detail tab)", RequiredRole: Administrator),
            new("pulse.clients.new", Product, "clients", "button", "button", "Add client", "Opens the client editor to register a new OAuth2 client - the credential another Selravo component authenticates to Pulse with.", Requires: "the Clients tab is open", RequiredRole: Administrator),
            new("pulse.client-detail.edit", Product, "client-detail", "button", "button", "Edit", "Opens the same editor as \"Add client\", pre-filled with this client's grant types, scopes, redirect URIs, audiences and token lifetimes.", Requires: "a client's detail tab is open", RequiredRole: Administrator),
            new("pulse.client-detail.rotate-secret", Product, "client-detail", "button", "button", "Rotate secret", "Immediately regenerates this client's secret and shows the new value once. Every service currently using the OLD secret stops authenticating right away, until it is updated with the new one. This cannot be undone.", Requires: "a client's detail tab is open", RequiredRole: Administrator),
            new("pulse.certificates.download-leaf-cer", Product, "certificates", "icon-button", "button", "Download public certificate (CER)", "Downloads the public half of the certificate Pulse currently presents. Available to any signed-in user, not just administrators - this is the certificate to hand another system that needs to trust Pulse.", Requires: "the Certificates tab is open (it has no nav row; open it at `?tab=certificates`) and certificate auto-management is enabled"),
            new("pulse.certificates.download-root-cer", Product, "certificates", "icon-button", "button", "Download public certificate (CER)", "Downloads the root CA's public certificate - the chain the leaf certificate is signed under. This is the one to install into another system's trust store to have it trust every certificate Pulse ever issues, not just the current leaf.", Requires: "the Certificates tab is open (it has no nav row; open it at `?tab=certificates`) and certificate auto-management is enabled"),
            new("pulse.certificates.regenerate-submit", Product, "certificates", "button", "button", "Regenerate certificate", "Generates a new leaf certificate signed by the root CA and replaces the one Pulse currently presents. EVERY downstream component across the fleet reloads its trust as a result. The root CA itself is never rotated by this. Guarded by a confirmation that repeats this warning; cannot be undone.", Requires: "the Certificates tab is open (it has no nav row; open it at `?tab=certificates`), certificate auto-management is enabled, and the Common Name field is filled in", RequiredRole: Administrator),
            new("pulse.providers.new", Product, "providers", "button", "button", "Add provider", "Opens the provider editor to register a new upstream LLM provider behind the Gage gateway - its wire, endpoint and API key.", Requires: "the Providers tab is open", RequiredRole: Administrator),
            new("pulse.provider-detail.edit", Product, "provider-detail", "button", "button", "Edit", "Opens the same editor as \"Add provider\", pre-filled with this provider's configuration and its logical models. The API key field is never pre-filled - it is write-only and left blank to leave the stored key unchanged.", Requires: "a provider's detail tab is open", RequiredRole: Administrator),
            new("pulse.provider-detail.set-key", Product, "provider-detail", "button", "button", "Set new key", "Replaces this provider's upstream API key. The current key is never shown - only whether one is set - and the new value is entered once and never echoed back. Requests already using the old key stop working the moment this succeeds.", Requires: "a provider's detail tab is open", RequiredRole: Administrator),
            new("pulse.policies.new-client", Product, "policies", "button", "button", "Add client policy", "Opens the policy editor to create a new CLIENT-keyed override - its rate limits, token budgets and model allow-list. Client and user policies are separate sets and this button only ever creates a client's; the User policies section below has its own. The seeded [default] policy that applies when no override exists cannot be created here; only edited.", Requires: "the Policies tab is open", RequiredRole: Administrator),
            new("pulse.policies.new-user", Product, "policies", "button", "button", "Add user policy", "Opens the policy editor to create a new USER-keyed override - its rate limits, token budgets and model allow-list. Client and user policies are separate sets and this button only ever creates a user's; the Client policies section above has its own. The seeded [default] policy that applies when no override exists cannot be created here; only edited.", Requires: "the Policies tab is open", RequiredRole: Administrator)
        });

        // Concepts() runs on every call to AddBuiltIn. Each options instance therefore receives
        // newly constructed UiConcept objects instead of ones shared with an earlier caller, and
        // the list built for one caller can be changed without affecting another.
        options.Concepts.AddRange(Concepts());
    }

    /// <summary>
    /// Each concept takes an id, the product, a title and body text, with paragraphs in the body
    /// separated by two newlines. Six concepts are defined, covering what Pulse is, users and
    /// roles, clients, the certificate authority, Gage, and licensing. Their ids share the pulse.
    /// prefix used by the elements. The prose refers by name to labels defined above, such as the
    /// Administrator switch and the Clients and Instances tabs. Renaming one of those labels leaves
    /// this text stale unless it is edited to match.
    /// </summary>
    private static List<UiConcept> Concepts() => new()
    {
        new(
            "pulse.what-it-is",
            Product,
            "What Pulse is for",
            "Pulse is the identity provider, certificate authority, licence holder and Gage gateway that every other Selravo host relies on - it is infrastructure other products depend on rather than a data product of its own. Atlas, Bridge, Collector, Connect, Explorer and Historian each authenticate to Pulse as an OAuth2 client (the Clients tab), trust the certificate it issues (the Certificates tab), and read their licence through it (the Instances tab, mirrored from Portal). If a host cannot sign a user in, cannot start over TLS, or reports a licence problem, the cause is very often in Pulse, not in that host.\n\nSo \"why does Explorer need Pulse\" has one answer that covers all three: Explorer authenticates through Pulse's identity, trusts Pulse's certificate, and is licensed through what Pulse mirrors from Portal."),

        new(
            "pulse.users-and-roles",
            Product,
            "Users and roles",
            "Pulse holds the local accounts every Selravo console signs an operator in with. There are exactly two roles: administrator and everyone else. An administrator sees every management tab and can act on any user, client, provider or policy; a non-administrator sees only My Profile and My Gage Usage - their own account and their own Gage usage, nothing that manages anyone else's.\n\nGranting administrator is the Administrator switch in the user editor. It takes effect on that person's NEXT request, so revoking it while they are signed in ends their access immediately rather than at their next sign-in."),

        new(
            "pulse.clients",
            Product,
            "Clients (OAuth2)",
            "A client is the credential one Selravo component uses to authenticate to another - a client id and a secret, with a grant type, scopes, redirect URIs and token lifetimes. Every host in the standard has one, minted on first run: the Overview's onboarding card is the fast path for commissioning a fresh install - it lists every one except Pulse's own, which needs no configuration.\n\nThe secret is shown only once at creation and once again on a deliberate rotation - it is never displayed casually. Rotating a secret is immediate and has no undo: whatever is still using the old one stops authenticating the moment the new one is saved, so the consuming host's own configuration needs updating in the same breath."),

        new(
            "pulse.certificates",
            Product,
            "The certificate authority",
            "Pulse can run its own certificate authority: a root CA it holds, and a leaf certificate it presents that the root signs. Every other host trusts that root, which is what lets the fleet talk to Pulse - and to each other through it - over TLS without a certificate from an external authority.\n\nThe root CA's public certificate is what a NEW system needs installed to trust the whole fleet going forward; the leaf's public certificate is the one Pulse itself currently presents. Regenerating the leaf reloads trust across every downstream component - it is a fleet-wide event, not a local one - and the root CA is never rotated from this screen at all."),

        new(
            "pulse.gage",
            Product,
            "Gage: the LLM gateway",
            "Gage is Pulse's proxy in front of upstream LLM providers - every AI feature in the Selravo fleet (agents, assistants, dictation) calls through it rather than holding its own provider key. A PROVIDER is an upstream account (endpoint + API key) with the logical models available through it; a POLICY sets rate limits, token budgets and a model allow-list, per client or per user, with a seeded [default] policy as the fallback when no override exists.\n\nUsage shows what has actually been consumed. My Gage Usage is the same idea scoped to the signed-in operator's own policy and consumption, for a non-administrator wondering why they are being throttled."),

        new(
            "pulse.licensing",
            Product,
            "Instances and licences",
            "The Instances tab is a read-only mirror of what Portal has provisioned for this install - every instance Portal knows about and the licences bound to it, including each licence's entitlements and validity. Pulse does not issue or edit licences here; Portal is the source of truth and pushes updates down, so there is no \"Add\" and no \"Sync now\" on this screen.\n\nA licence's raw token is available per licence for support to inspect, but it is decoded for display only - it is never re-signed or edited from Pulse."),
    };

    /// <summary>
    /// Shorthand for a navigation entry. It fills in Product and Everywhere and maps condition to
    /// Requires and requiredRole to RequiredRole, both null when omitted. For example,
    /// Nav("pulse.nav.logs", "nav-button", "button", "Logs", description, requiredRole:
    /// Administrator) produces a UiElement with id pulse.nav.logs, product pulse, scope *, kind
    /// nav-button, affordance button, no Requires text and RequiredRole pulse:administrator. The
    /// API link passes the same fixed product and scope itself, with kind nav-item and affordance
    /// link.
    /// </summary>
    private static UiElement Nav(string id, string kind, string affordance, string label, string description, string? condition = null, string? requiredRole = null) =>
        new(id, Product, Everywhere, kind, affordance, label, description, Requires: condition, RequiredRole: requiredRole);
}
