/*
 * Builds the collector's fixed UI-map content: the single entry point, AddBuiltIn, appends a set
 * of UI-element records and a set of concept records to the lists of a host-supplied UiMapOptions.
 * Each element record ties an Id, the Product constant, a Route, a component kind, an
 * accessibility role and a visible Name to plain-text Does and Requires guidance. Concept records
 * carry no route, only a title and body. Nothing is read back or validated here; the caller owns
 * the options object and decides when this runs.
 */
using Selravo.Core.Agent.UiMap;

namespace Selravo.Collector.Infrastructure.Agent;

/// <summary>
/// Collector's own UI-element and concept entries, added to the host's UI map.
/// Every entry's <c>Id</c> uses Collector's own prefix.
/// </summary>
internal static class CollectorUiMap
{
    /// <summary>
    /// Product and scope values are matched by the host's UI map, so changing them hides these
    /// entries from the assistant.
    /// </summary>
    private const string Product   = "collector";
    /// <summary>
    /// "*" means a sidebar element is offered on every screen.
    /// </summary>
    private const string Everywhere = "*";

    /// <summary>
    /// Appends with AddRange and does no duplicate check of its own, so calling it twice on the
    /// same options adds every entry twice. Only the four sidebar elements use the Everywhere route
    /// and omit Requires; every other element gives a screen route such as "plugins", "stacks",
    /// "historians", "instance", "inst-preview", "collector-config" or "home", plus a Requires
    /// text. Ids and routes say "stacks" where the visible Name says "Collectors". The start-stop
    /// element keeps the fixed Name "Start", although its Does text says the label changes with
    /// state.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        // Each element ties an Id, a route and a name to what the user sees. The Does and
        // Requires texts are the only guidance the assistant gets, so they must state exactly
        // when a control appears.
        options.Elements.AddRange(
        [
            // ─── Sidebar ────────────────────────────────────────────────
            new(Id: "collector.nav.historians",
                Product: Product, Route: Everywhere,
                Component: "nav-button", Role: "button", Name: "Historians",
                Does: "Opens the Historians tab, where shared Selravo Historian connections are configured. A collector must link to at least one historian before it can actually write anywhere."),
            new(Id: "collector.nav.stacks",
                Product: Product, Route: Everywhere,
                Component: "nav-button", Role: "button", Name: "Collectors",
                Does: "Opens the Collectors tab — every collector instance, grouped by plugin type. This is the pinned landing listing and the usual starting point."),
            new(Id: "collector.nav.logs",
                Product: Product, Route: Everywhere,
                Component: "nav-button", Role: "button", Name: "Logs",
                Does: "Opens a new Logs tab — the merged live log tail across every collector instance. Up to two Logs tabs can be open at once."),
            new(Id: "collector.nav.plugins",
                Product: Product, Route: Everywhere,
                Component: "nav-button", Role: "button", Name: "Plugins",
                Does: "Opens the Plugins tab — the catalog of plugin modules this host has discovered, how many collectors use each one, and how many starting examples each ships."),

            // ─── Plugins tab ────────────────────────────────────────────
            new(Id: "collector.plugins.filter",
                Product: Product, Route: "plugins",
                Component: "search-input", Role: "searchbox",
                Name: "Filter by name, type, description…",
                Does: "Narrows the plugin catalog to rows whose display name, type name or description matches what is typed.",
                Requires: "the Plugins tab is open"),
            new(Id: "collector.plugins.refresh",
                Product: Product, Route: "plugins",
                Component: "button", Role: "button", Name: "Refresh",
                Does: "Re-reads the plugin catalog. Use this after dropping a new plugin DLL into the host's Plugins folder.",
                Requires: "the Plugins tab is open"),

            // ─── Collectors rail (stacks) ───────────────────────────────
            new(Id: "collector.stacks.filter",
                Product: Product, Route: "stacks",
                Component: "search-input", Role: "searchbox",
                Name: "Filter by type or collector…",
                Does: "Narrows the listing to plugin-type groups and collectors whose name matches what is typed.",
                Requires: "the Collectors tab is open"),
            new(Id: "collector.stacks.expand-all",
                Product: Product, Route: "stacks",
                Component: "icon-button", Role: "button", Name: "Expand all groups",
                Does: "Opens every plugin-type group panel so all collectors are visible at once.",
                Requires: "the Collectors tab is open and at least one collector exists"),
            new(Id: "collector.stacks.collapse-all",
                Product: Product, Route: "stacks",
                Component: "icon-button", Role: "button", Name: "Collapse all groups",
                Does: "Closes every plugin-type group panel, hiding their collectors.",
                Requires: "the Collectors tab is open and at least one collector exists"),
            new(Id: "collector.stacks.add-collector",
                Product: Product, Route: "stacks",
                Component: "button", Role: "button", Name: "Add Collector",
                Does: "Opens a menu of available plugin types; picking one creates a new collector instance immediately with a server-generated name. Rename, configure and link historians afterwards from the row or its Edit drawer.",
                Requires: "the Collectors tab is open"),

            // ─── Historians tab ─────────────────────────────────────────
            new(Id: "collector.historians.add",
                Product: Product, Route: "historians",
                Component: "button", Role: "button", Name: "New Historian",
                Does: "Opens the historian editor drawer to create a new shared Historian connection. Collectors link to historians by name afterwards; a fresh historian is unlinked from every collector until one is edited to add it.",
                Requires: "the Historians tab is open"),

            // ─── Collector instance detail page ─────────────────────────
            new(Id: "collector.instance.start-stop",
                Product: Product, Route: "instance",
                Component: "button", Role: "button", Name: "Start",
                Does: "Starts or stops the collector. The label and icon track the current/pending state — \"Start\", \"Stop\", or \"Cancel\" while a slow start can still be aborted (the button stays clickable during Starting for exactly that reason, and only disables while Stopping).",
                Requires: "an instance's detail page is open"),
            new(Id: "collector.instance.edit",
                Product: Product, Route: "instance",
                Component: "button", Role: "button", Name: "Edit",
                Does: "Opens the Configuration drawer for this collector — plugin settings, the enabled flag, and its linked historians. The Connection and Historian destinations sections further down the page carry their own Edit buttons that open the same drawer; this is the header one.",
                Requires: "an instance's detail page is open"),
            new(Id: "collector.preview.clear",
                Product: Product, Route: "inst-preview",
                Component: "button", Role: "button", Name: "Clear",
                Does: "Clears this instance's local preview buffer. It does not affect data already written to a historian — only the buffered sample this page is showing.",
                Requires: "an instance's Preview tab is open"),

            // ─── Collector configuration drawer ─────────────────────────
            new(Id: "collector.config.reset-settings",
                Product: Product, Route: "collector-config",
                Component: "button", Role: "button", Name: "Reset",
                Does: "Replaces this collector's plugin settings with an example configuration, discarding any unsaved edits in the Settings tab. Opens a menu to choose which example when the plugin ships more than one; otherwise applies the single default immediately.",
                Requires: "the Configuration drawer is open, for a collector whose plugin type declares IResettablePlugin<ICollectorPluginContext> — only the Simulator does, so this control is absent for every other plugin type"),
            new(Id: "collector.config.delete",
                Product: Product, Route: "collector-config",
                Component: "button", Role: "button", Name: "Delete",
                Does: "Opens a type-to-confirm dialog to permanently delete this collector and its settings. Stops it first if it is running. This cannot be undone.",
                Requires: "the Configuration drawer is open"),

            // ─── Home tab (reachable — see collector.finding-things) ────
            new(Id: "collector.home.refresh",
                Product: Product, Route: "home",
                Component: "button", Role: "button", Name: "Refresh",
                Does: "Re-fetches the dashboard's activity, host snapshot and historian count. The KPI strip and Needs attention list otherwise only update on load and on live activity pushes.",
                Requires: "the Home tab is open"),
            new(Id: "collector.home.view-all-activity",
                Product: Product, Route: "home",
                Component: "button", Role: "button", Name: "View all",
                Does: "Opens the Activity tab. In the Recent activity section of the Home dashboard, and currently the only route to Activity — its own sidebar entry is hidden.",
                Requires: "the Home tab is open"),
        ]);

        // Concepts give background the assistant cannot read from the tools, such as where data
        // really lives, how collectors are grouped, and which tabs are missing from the sidebar.
        // They stop it from giving directions that do not exist.
        options.Concepts.AddRange(
        [
            new(Id: "collector.what-it-is",
                Product: Product,
                Title: "What Collector is for",
                Body: "Collector runs plugin instances that pull data from a source (OPC UA, MQTT, Sparkplug B, Telegraf, or a Simulator for testing) and forward it to one or more Historians. Collector itself stores nothing long-term — it buffers briefly and writes onward, so a problem with missing data is usually either the collector's connection to its source, or its link to a historian.\n\nThe workspace is tabbed and can be split into two panes, so a user often has several things open at once. Check what is already open before telling anyone to open something."),
            new(Id: "collector.collectors-and-plugins",
                Product: Product,
                Title: "Collectors and plugin types",
                Body: "A collector instance always has a plugin type (or none yet, which groups it under \"No plugin\" until one is chosen). The Collectors tab groups instances by that type — a derived grouping, not a user-defined one, so there is no drag-to-regroup.\n\nChanging a collector's plugin type replaces its settings with that plugin's example configuration; the Configuration drawer warns before this happens because any unsaved settings edits are lost with it."),
            new(Id: "collector.historians",
                Product: Product,
                Title: "Historians and datasets",
                Body: "A Historian on this page is a CONNECTION — host, port, TLS, optional authentication — not the data itself. Collectors link to historians by picking one from the Historians tab and setting a DATASET name for what they write there; one collector can write different datasets to different historians at once.\n\nCollector's own settings file for these connections, Config/historians.config, is one of only two shipped configuration documents in the whole product that carries no version header — worth knowing if a question turns to how this file is migrated or topped-up, because it is not."),
            new(Id: "collector.finding-things",
                Product: Product,
                Title: "Home and Activity are reachable but not in the sidebar",
                Body: "Home and Activity both still exist as real tabs, but neither has a sidebar shortcut right now (pending a design decision) — do not tell someone to \"click Home\" or \"click Activity\" in the sidebar, they are not there. Home is still reachable — closing every open tab returns to it automatically, and the tab strip's + button opens a fresh one. Activity is reachable from there, via the \"View all\" link in the Home dashboard's Recent activity section. Both pages otherwise behave normally once open."),
        ]);
    }
}
