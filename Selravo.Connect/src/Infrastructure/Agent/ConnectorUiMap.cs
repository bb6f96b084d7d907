/*
 * Builds a fixed catalog of console UI elements and product concepts and appends it to the
 * caller's UiMapOptions, which is the only state the code touches. AddBuiltIn has no logic beyond
 * two AddRange calls over collection expressions, so entries land in exactly the order they are
 * written: elements first, then concepts. Each element pairs a dotted id with the Product key, a
 * page key and a short description. Every page-bound element also passes a Requires text naming
 * the state the operator must reach first, while the navigation entries omit it. Each concept is
 * an id, the Product key, a title and a prose body.
 */
using Selravo.Core.Agent.UiMap;

namespace Selravo.Connect.Infrastructure.Agent;

/// <summary>
/// Registers Connect's own console UI with the worker agent's UI map: the elements an agent can
/// point an operator at, each tied to the page it appears on, and the product concepts it can
/// explain. All entries belong to the single connector product. Navigation entries are registered
/// against every page, since the sidebar is always visible.
/// </summary>
internal static class ConnectorUiMap
{
    /// <summary>
    /// Every element and concept below carries this product key. If it changes, all entries move
    /// together, so the map for this product stays a single group.
    /// </summary>
    private const string Product = "connector";
    /// <summary>
    /// The wildcard page key registers an entry on every page. It is used only for the sidebar
    /// tabs, which the console shows on all pages.
    /// </summary>
    private const string Everywhere = "*";

    /// <summary>
    /// This method appends to the shared options lists and removes nothing. Calling it twice would
    /// register every element and concept twice.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        // Page keys do not match the visible tab names, so a new element must use the key, not the
        // label. Sources uses "connectors", Targets uses "atlases", source detail uses
        // "connectors-instance" and the Configure drawer uses "connectors-configure". The middle
        // segment of an id also does not always equal its page key. For example,
        // "connector.instance.edit" is registered on "connectors-instance" and
        // "connector.configure.delete" on "connectors-configure". Ids are plain strings, and
        // nothing in this method checks them against each other, so reusing an id here goes
        // through silently.
        options.Elements.AddRange(
        [
            // ----- Navigation: sidebar tabs, shared by every page. ----
            new UiElement("connector.nav.targets", Product, Everywhere, "nav-button", "button", "Targets", "Opens the Targets tab, where the Atlas connection endpoints this host advertises data to are configured. A source with no explicit target list advertises to every target configured here."),
            new UiElement("connector.nav.sources", Product, Everywhere, "nav-button", "button", "Sources", "Opens the Sources tab — every connector plugin instance bringing data into this host, grouped by plugin type. The place to add, configure or check the health of a source."),
            new UiElement("connector.nav.plugins", Product, Everywhere, "nav-button", "button", "Plugins", "Opens the Plugins tab — the catalog of plugin modules this host has discovered, one row per plugin type with its property schema browsable per row. Plugins are added by dropping a DLL into the host's Plugins folder, not from this page."),
            new UiElement("connector.nav.logs", Product, Everywhere, "nav-button", "button", "Logs", "Opens the Logs tab — the merged live log tail across the whole host."),

            // ----- Home page: refresh, the four stat cards and the Activity link. ----
            new UiElement("connector.home.refresh", Product, "home", "button", "button", "Refresh", "Re-fetches the host snapshot, issues and recent activity shown on Home. Live instance counts already update on their own; this refreshes the rest.", Requires: "the Home tab is open"),
            new UiElement("connector.home.stat-sources", Product, "home", "stat-card", "button", "Sources", "Jumps to the Sources tab. Shows the total source count and how many are enabled as its at-a-glance numbers.", Requires: "the Home tab is open"),
            new UiElement("connector.home.stat-health", Product, "home", "stat-card", "button", "Health", "Jumps to the Sources tab. Shows how many sources are currently running, and how many are faulted if any are.", Requires: "the Home tab is open"),
            new UiElement("connector.home.stat-issues", Product, "home", "stat-card", "button", "Issues", "Jumps to the Issues tab — the only sidebar-less way in besides \"View all\" under Needs attention. Shows the current error and warning counts.", Requires: "the Home tab is open"),
            new UiElement("connector.home.stat-targets", Product, "home", "stat-card", "button", "Targets", "Jumps to the Targets tab. Shows the hub connection state and how many targets are configured.", Requires: "the Home tab is open"),
            new UiElement("connector.home.view-all-activity", Product, "home", "button", "button", "View all", "Opens the Activity tab. This is the ONLY way to reach Activity today — its sidebar entry is currently hidden pending a look/feel decision.", Requires: "the Home tab is open"),

            // ----- Sources page. ----
            new UiElement("connector.connectors.filter", Product, "connectors", "search-input", "searchbox", "Filter by type or source…", "Narrows the page to the plugin-type groups and sources whose name matches what is typed.", Requires: "the Sources tab is open"),
            new UiElement("connector.connectors.expand-all", Product, "connectors", "icon-button", "button", "Expand all groups", "Opens every plugin-type group panel so all sources are visible at once.", Requires: "the Sources tab is open and at least one source exists"),
            new UiElement("connector.connectors.collapse-all", Product, "connectors", "icon-button", "button", "Collapse all groups", "Closes every plugin-type group panel, hiding their sources.", Requires: "the Sources tab is open and at least one source exists"),
            new UiElement("connector.connectors.add-source", Product, "connectors", "button", "button", "Add Source", "Opens a dropdown of every discovered plugin type. Picking one creates a source immediately with a server-generated name — rename it and set its plugin settings from the row afterwards. This is the toolbar's Add button, which is always present; a second, visually similar Add button appears in the empty state when there are zero sources.", Requires: "the Sources tab is open"),

            // ----- Targets page. ----
            new UiElement("connector.atlases.new-target", Product, "atlases", "button", "button", "New Target", "Opens the target editor to create a new Atlas connection target — a host, port and TLS setting a source can advertise its routes to.", Requires: "the Targets tab is open"),

            // ----- Plugins page. ----
            new UiElement("connector.plugins.filter", Product, "plugins", "search-input", "searchbox", "Filter by name, type, description…", "Narrows the plugin catalog to rows whose name, type or description matches what is typed.", Requires: "the Plugins tab is open"),
            new UiElement("connector.plugins.refresh", Product, "plugins", "button", "button", "Refresh", "Re-scans the Plugins folder and re-fetches the catalog. Use it after dropping in a new plugin DLL.", Requires: "the Plugins tab is open"),

            // ----- Issues page. ----
            new UiElement("connector.issues.refresh", Product, "issues", "button", "button", "Refresh", "Re-fetches the issue list immediately. The page already polls every 10 seconds on its own, so this is only useful for an immediate re-check.", Requires: "the Issues tab is open"),

            // ----- Source detail page. The toggle-enabled button is one element whose label
            // follows the source's state. ----
            new UiElement("connector.instance.toggle-enabled", Product, "connectors-instance", "button", "button", "Start", "Enables or disables this source. Its label and icon track the current state — \"Start\" while stopped, \"Stop\" while running, and a disabled \"Starting…\"/\"Stopping…\" while the change is in flight. Disabling stops the plugin and its routes stop advertising; the source's configuration is untouched.", Requires: "a source's detail page is open (click its row on the Sources tab)"),
            new UiElement("connector.instance.logs", Product, "connectors-instance", "button", "button", "Logs", "Opens a Logs tab scoped to this source — a log tail filtered to lines mentioning its id, alongside the source's own detail tab.", Requires: "a source's detail page is open"),
            new UiElement("connector.instance.edit", Product, "connectors-instance", "button", "button", "Edit", "Opens the Configure drawer for this source — its name, alias, plugin type, enabled flag, plugin settings and advertised targets. Same drawer the Sources page's per-row Configure action opens.", Requires: "a source's detail page is open"),

            // ----- Configure Source drawer actions. ----
            new UiElement("connector.configure.test", Product, "connectors-configure", "button", "button", "Test", "Probes the plugin's upstream connection without going live — a connectivity check, not a data preview. Only appears for plugins that declare test support, and stays disabled until the source is enabled and its plugin has loaded.", Requires: "the Configure drawer is open on a plugin that supports connection testing"),
            new UiElement("connector.configure.delete", Product, "connectors-configure", "button", "button", "Delete", "Deletes this source and its settings, and stops advertising its routes to Atlas, after a confirm dialog. Permanent — there is no undo.", Requires: "the Configure drawer is open"),
        ]);

        // Concepts are whole explanations an assistant can hand to an operator, keyed by id like
        // the elements. Each body is a title plus prose whose paragraphs are split by a blank line
        // ("\n\n"), so a new concept should keep that shape.
        options.Concepts.AddRange(
        [
            new UiConcept(
                "connector.what-it-is",
                Product,
                "What Connector is for",
                "Connector bridges external systems into Selravo: each SOURCE is one plugin instance (a SQL database, a historian, whatever the plugin talks to) that advertises datasource routes to one or more Atlas TARGETS. It stores nothing of its own — a source is a live bridge, not a data store — so a problem here is usually either the plugin's upstream or the Atlas hub connection, and the Issues tab is built to say which.\n\nA source with no explicit target list advertises to every target configured on the Targets tab. That default-to-all is deliberate and easy to forget when diagnosing why data is (or isn't) reaching a particular Atlas."),

            new UiConcept(
                "connector.identity",
                Product,
                "A source's id, alias and name are three different things",
                "The single most common mix-up on this host. `id` is an immutable surrogate the host mints at creation (`con_` + 6 hex) - it is what every route, log line and live plugin record addresses the source by, and it never changes. `name` is an editable display label and NOT an identity: renaming it breaks nothing, and two sources may even share a name.\n\n`alias` is the odd one out - a human-readable identifier Atlas accepts in place of the surrogate id as the first segment of a hand-authored binding path. Changing it is allowed, but a path written against the OLD alias stops resolving, which is why the Configure drawer parks a changed alias behind a confirm dialog before saving. So \"rename\" almost always means the `name` field and is safe; changing the `alias` is the one that needs care."),

            new UiConcept(
                "connector.sources-and-plugins",
                Product,
                "Sources and plugins",
                "A source is a plugin instance, and its behaviour comes entirely from its PLUGIN TYPE - what connection fields it needs, what Queries/Subscriptions it exposes, whether it supports a connection Test. The Plugins tab is the catalog of types this host has discovered (added by dropping a DLL into the Plugins folder, not from the UI) and its per-row Schema view is the same schema the Configure drawer renders as fields.\n\nA source can exist with no plugin type assigned (\"No plugin\" group on Sources) - it just cannot do anything until one is picked in the Configure drawer."),

            new UiConcept(
                "connector.targets",
                Product,
                "Targets",
                "A target is an Atlas connection endpoint (host, port, TLS) this host can advertise routes to, managed on the Targets tab. Every source chooses which targets it advertises to, in the Configure drawer's Targets group - leaving that list empty means \"advertise to all of them\" rather than \"advertise to none\", which is the opposite of what the empty state usually means elsewhere.\n\nA source's detail page shows each target's live connection state and last handshake, so \"is my target actually connected\" is answered there, not on the Targets tab itself."),

            new UiConcept(
                "connector.issues-and-activity",
                Product,
                "Issues or Activity",
                "Two different levels of the same question, and today both are reached from Home rather than the sidebar (their nav entries are hidden pending a look/feel decision). Issues is a synthesized, operator-actionable list - plugin failures, missing type/target references, hub/auth problems - recomputed on every read and refreshed every 10 seconds; nothing here is persisted, so fixing the root cause makes the issue disappear on its own.\n\nActivity is the raw lifecycle event stream (source created, started, faulted, …), merged live. Send someone to Issues first for \"what's wrong\"; Activity is the follow-up for \"what just happened, in order\"."),

            new UiConcept(
                "connector.routes-and-datasources",
                Product,
                "Advertised routes and the Route inspector",
                "A source's detail page lists the DATASOURCES its plugin is currently advertising, each with one or more binding paths - the Atlas-side addresses other paths and templates resolve against. This is read-only telemetry: it shows what the plugin is CURRENTLY offering, not something configured here.\n\nClicking a binding path's external-link icon drills into the Route inspector for that one path - cumulative message/row/error counters plus a live recent-emit tail, polled every 2 seconds. It reports data that has already gone out (a subscription push or an Atlas pull); it issues no query of its own, so an inspector with nothing in it usually means Atlas has not asked for that path yet, not that the source is broken."),
        ]);
    }
}
