/*
 * Builds a fixed catalogue of Bridge's UI controls and explanatory topics for agents, and appends
 * it to a caller-supplied UiMapOptions. The single entry point, AddBuiltIn, makes two AddRange
 * calls. The first appends 22 UiElement records to options.Elements, and the second appends 6
 * UiConcept records to options.Concepts. Every record is built from string literals and the two
 * constants, so configuration, targets and runtime state never change the result. Element ids are
 * grouped by a second segment that matches their page scope, such as "bridge.instances.*" on
 * "instances", except that the backfill drawer's ids use "backfill" while its scope is
 * "subscription-backfill".
 */
using Selravo.Core.Agent.UiMap;

namespace Selravo.Bridge.Infrastructure.Agent;

/// <summary>
/// Bridge's UI map for agents — a hand-written addendum to the runtime-emitted map.
/// </summary>
/// <remarks>
/// A page's actual surface — its sidebar tabs, its scope toolbar, a target's detail actions — is
/// SHAPE, not data. Listing it here costs a few lines of code and states exactly how many elements each
/// page has regardless of how many targets are configured.
/// </remarks>
internal static class BridgeUiMap {
    /// <summary>
    /// Every element and concept below is stamped with this product key, and every id also starts
    /// with "bridge.", so Bridge entries stay apart from other hosts' entries in the same map.
    /// </summary>
    private const string Product = "bridge";
    /// <summary>
    /// Used as the page scope only for the sidebar rail buttons, because the rail sits in the top
    /// chrome and is present on every page. All other elements name one page key ("instances",
    /// "instance", "subscription", "atlas", "plugins", or a drawer such as "instance-editor",
    /// "subscription-editor", "subscription-backfill"). A new element should use this wildcard only
    /// if it is really visible everywhere.
    /// </summary>
    private const string Everywhere = "*";

    /// <summary>
    /// Adds Bridge's fixed entries to the options rather than replacing anything, so entries
    /// already in the lists stay. The entries describe shape, not data: the count is the same
    /// whether zero or hundreds of targets are configured, so nothing here depends on configuration
    /// or runtime state.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options) {
        // Each UiElement takes its positional arguments in this order: id, product, page scope,
        // widget kind, accessibility role, visible label, description. Optional named arguments
        // follow. Of the 22 entries, 13 use kind "button", 4 "nav-button", 3 "icon-button" and 2
        // "search-input", and the two search inputs alone take role "searchbox". Nine entries set
        // RequiredRole to "pulse:administrator", and the other thirteen carry no role gate. Only
        // the toggle-enabled entry sets Values, and its label "Start" is the first of {"Start",
        // "Stop"}, the state shown before the target runs.
        options.Elements.AddRange(new[] {
            // -- Top chrome / sidebar rail ------------------------------------------------
            new UiElement("bridge.nav.instances", Product, Everywhere, "nav-button", "button", "Targets",
                "Opens the Targets tab — the list of plugin instances that push Atlas values out to external systems, grouped by plugin type. Internally called \"instances\"; the nav label is \"Targets\"."),
            new UiElement("bridge.nav.atlas", Product, Everywhere, "nav-button", "button", "Atlas",
                "Opens the Atlas tab, where Bridge's single Atlas connection is configured. Bridge reads from exactly one Atlas, so the tab names the thing rather than a category — there is no list of sources here."),
            new UiElement("bridge.nav.plugins", Product, Everywhere, "nav-button", "button", "Plugins",
                "Opens the Plugins tab — the catalog of plugin modules this host has discovered, and how many targets use each one."),
            new UiElement("bridge.nav.logs", Product, Everywhere, "nav-button", "button", "Logs",
                "Opens a host-wide live log tail, merged across every target and plugin."),

            // -- Targets (instances) page -------------------------------------------------
            new UiElement("bridge.instances.filter", Product, "instances", "search-input", "searchbox",
                "Filter by type or target…",
                "Narrows the Targets page to the plugin-type groups and target instances whose type or id matches what is typed.",
                Requires: "the Targets tab is open"),
            new UiElement("bridge.instances.expand-all", Product, "instances", "icon-button", "button", "Expand all groups",
                "Opens every plugin-type group panel so all targets are visible at once.",
                Requires: "the Targets tab is open and at least one target exists"),
            new UiElement("bridge.instances.collapse-all", Product, "instances", "icon-button", "button", "Collapse all groups",
                "Closes every plugin-type group panel, hiding their targets.",
                Requires: "the Targets tab is open and at least one target exists"),
            new UiElement("bridge.instances.add", Product, "instances", "button", "button", "Add Target",
                "Opens a menu of discovered plugin types. Picking one opens the add-target drawer with that plugin already fixed, asking only for the target's display name.",
                Requires: "the Targets tab is open", RequiredRole: "pulse:administrator"),

            // -- A target's detail page ---------------------------------------------------
            new UiElement("bridge.instance.toggle-enabled", Product, "instance", "button", "button", "Start",
                "Enables or disables this target. Enabling materializes the plugin and opens its subscriptions; disabling stops it. The button's label names the ACTION, so it reads \"Stop\" once the target is running.",
                Values: new[] { "Start", "Stop" }, Requires: "a target's detail page is open"),
            new UiElement("bridge.instance.logs", Product, "instance", "button", "button", "Logs",
                "Opens a live log tail scoped to this target — log lines that mention its id.",
                Requires: "a target's detail page is open"),
            new UiElement("bridge.instance.edit", Product, "instance", "button", "button", "Edit",
                "Opens the Configuration drawer for this target — its display name, plugin type, enabled flag, and the plugin's own settings (connection details, subscriptions).",
                Requires: "a target's detail page is open", RequiredRole: "pulse:administrator"),
            new UiElement("bridge.instance.add-subscription", Product, "instance", "button", "button", "Add subscription",
                "Opens the scoped subscription editor to add a new subscription to this target — what Atlas branch/domain slice it reads and where the plugin sends it. Only shown when the plugin exposes a subscriptions schema; otherwise subscriptions are edited through the Edit button's raw settings instead.",
                Requires: "a target's detail page is open and its plugin has a subscriptions schema", RequiredRole: "pulse:administrator"),

            // A row in the Subscriptions table; per-row actions below.
            new UiElement("bridge.subscription.backfill", Product, "subscription", "button", "button", "Backfill",
                "Opens the backfill drawer to replay this subscription's historical values over a chosen time window onto the target's live pump.",
                Requires: "a subscription's detail page is open and its target is running"),
            new UiElement("bridge.subscription.logs", Product, "subscription", "button", "button", "Logs",
                "Opens a live log tail scoped to this subscription's target.",
                Requires: "a subscription's detail page is open"),
            new UiElement("bridge.subscription.edit", Product, "subscription", "button", "button", "Edit",
                "Opens the scoped editor for this one subscription — its Atlas slice, emit options, and the plugin's own destination fields. Renaming it here moves it to a new key; this page follows the rename and stays open on the same entry.",
                Requires: "a subscription's detail page is open and its plugin has a subscriptions schema", RequiredRole: "pulse:administrator"),

            // -- Atlas page ---------------------------------------------------------------
            new UiElement("bridge.atlas.edit", Product, "atlas", "icon-button", "button", "Edit Atlas connection",
                "Opens the editor for Bridge's Atlas connection — host, port and TLS. It is the page's only control: the Connection details below it are read-only, and Bridge has exactly one Atlas, so there is nothing to add or delete. A saved change to host, port or TLS requires a Bridge restart to take effect.",
                Requires: "the Atlas tab is open", RequiredRole: "pulse:administrator"),

            // -- Plugins page -------------------------------------------------------------
            new UiElement("bridge.plugins.filter", Product, "plugins", "search-input", "searchbox",
                "Filter by name, type, description…",
                "Narrows the plugin catalog to rows whose display name, type name or description matches what is typed.",
                Requires: "the Plugins tab is open"),
            new UiElement("bridge.plugins.refresh", Product, "plugins", "button", "button", "Refresh",
                "Re-scans the host's Plugins folder and reloads the catalog. Use this after dropping in a new plugin DLL.",
                Requires: "the Plugins tab is open"),

            // -- The instance editor drawer -----------------------------------------------
            new UiElement("bridge.instance-editor.delete", Product, "instance-editor", "button", "button", "Delete",
                "Removes this target from bridge.config and disposes the running plugin instance, behind a confirm dialog. The plugin's external system (e.g. the SQL Server it wrote to) is not touched.",
                Requires: "the Configuration drawer is open", RequiredRole: "pulse:administrator"),

            // -- The subscription editor -----------------------------------------------
            new UiElement("bridge.subscription-editor.delete", Product, "subscription-editor", "button", "button", "Delete",
                "Removes this one subscription from its target's settings, behind a confirm dialog. Only offered when editing an EXISTING subscription, not while adding a new one.",
                Requires: "the subscription editor is open on an existing subscription", RequiredRole: "pulse:administrator"),

            // -- The backfill drawer ----------------------------------------------------
            new UiElement("bridge.backfill.start", Product, "subscription-backfill", "button", "button", "Start backfill",
                "Starts replaying this subscription's historical values, from the From/To window set above it, onto the target's live pump. Switches the drawer to a live progress view once started.",
                Requires: "the backfill drawer is open with a valid From time set", RequiredRole: "pulse:administrator"),
            new UiElement("bridge.backfill.cancel", Product, "subscription-backfill", "button", "button", "Cancel backfill",
                "Cancels the running backfill job. Rows already enqueued before the cancel are not rolled back.",
                Requires: "a backfill job is running", RequiredRole: "pulse:administrator"),
        });

        // -- Concepts: high-level, no audience gating. --
        options.Concepts.AddRange(new[] {
            new UiConcept("bridge.what-it-is", Product, "What Bridge is for",
                "Bridge is the opposite direction from Explorer and Historian: it reads Atlas values and pushes them OUT to external systems (SQL Server, Kafka, HTTP endpoints and others, depending which plugins are installed). It reads through a single Atlas source and stores nothing itself - everything it moves came from Atlas.\n\nThe workspace is tabbed and can be split into two panes, so a user often has several things open at once. Check what is already open before telling anyone to open something."),

            new UiConcept("bridge.targets", Product, "Targets",
                "A target (called an \"instance\" internally and in the API) is one plugin instance - one connection to one external system. Targets are grouped on the Targets page by their plugin type, since plugin type is a 1:1 attribute of a target.\n\nA target's identity is an IMMUTABLE SURROGATE id the host mints when it is created (a 'brg_' prefix plus six hex characters) - not the display name. Renaming a target only changes its display label; the id it is addressed by, logged against, and referenced in bridge.config never changes. This is worth being precise about: it is the same surrogate-id model Explorer and Collector use, not the name-as-id model some other Selravo hosts use."),

            new UiConcept("bridge.subscriptions", Product, "Subscriptions",
                "A subscription is one thing a target reads from Atlas and where the plugin sends it - a branch/domain slice, a mode (whole type, one instance, one property...), and the plugin's own destination fields (a SQL statement and its connection, a Kafka topic, an HTTP path, and so on depending on the plugin).\n\nUnlike a target, a subscription IS keyed by its name - renaming one moves it to a new key in the target's settings, and the detail page that was open on it follows the rename rather than going stale. A target can have several subscriptions, each independently backfillable."),

            new UiConcept("bridge.atlas", Product, "The Atlas connection",
                "Bridge connects to exactly one Atlas - not a list of sources like Explorer's Sources page, which is why the tab is called \"Atlas\" rather than \"Sources\". That tab configures the single connection (host, port, TLS). If nothing is arriving at a target, check here first: an unconfigured or unreachable Atlas is a more common cause than a target's own settings."),

            new UiConcept("bridge.plugins", Product, "Plugins",
                "A plugin is the module that backs a target's connection to one kind of external system. Plugins are discovered from DLLs dropped into the host's Plugins/ folder - there is no in-app install step, only Refresh to re-scan after adding one.\n\nA plugin that exposes a settings schema gets a generated property form in the Configuration drawer; one that does not falls back to a raw JSON editor for its settings. The Plugins page's Schema button shows exactly which fields a given plugin declares, before ever opening a target's drawer."),

            new UiConcept("bridge.backfill", Product, "Backfill",
                "Backfill replays a subscription's HISTORICAL values from Atlas onto the target's live pump, over a from/to window - distinct from the normal live pump, which only carries new values as they arrive. It requires the target to be running, and it is scoped to one subscription at a time, not the whole target."),
        });
    }
}
