/*
 * Registers Explorer's part of a UI map that an agent can consult: a fixed list of on-screen
 * controls, each with a stable id and a plain-language account of what it does and when it can be
 * used, followed by a set of short background concepts. All the work happens in one static method,
 * AddBuiltIn. It takes a caller-supplied UiMapOptions and appends to two of its collections,
 * Elements and then Concepts. The class keeps no state of its own beyond three string constants
 * that the entries share. Nothing here checks for entries already present, so calling AddBuiltIn
 * twice on the same options adds every entry twice.
 */
using Selravo.Core.Agent.UiMap;

namespace Selravo.Explorer.Infrastructure.Agent;

/// <summary>
/// Explorer's own contribution to the UI map: its controls, findable by a
/// stable id, and the concepts an agent should know before it clicks them.
/// </summary>
internal static class ExplorerUiMap
{
    /// <summary>
    /// Product tag stamped on every element and every concept below, so all of them can be traced
    /// back to Explorer once they sit in a map shared with other products. Changing this value
    /// changes the Product of every entry at once.
    /// </summary>
    private const string Product = "explorer";
    /// <summary>
    /// Route value used only by the four top-level navigation buttons, which are reachable from any
    /// tab. Every other entry names one route instead, such as "trend", "sources" or
    /// "trend-time-range". Any entry given this value is therefore not tied to a single view.
    /// </summary>
    private const string Everywhere = "*";

    /// <summary>
    /// Provenance label passed as VerifiedIn by most elements. A few entries pass null explicitly
    /// instead, including the Plugins nav button, the value-rail CSV export and the band-header
    /// controls. Others, such as the Live toggle, the time-range tabs and the item-picker search,
    /// leave the argument out. Editing this one string relabels every entry that uses it.
    /// </summary>
    private const string Harvested = "dev-1.4 · 2026-09-02 local harvest";

    /// <summary>
    /// Adds Explorer's components to the map, then its concepts.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        // Elements are appended as one collection expression, grouped by screen area under the
        // divider comments, and they keep this order in the list. Several controls share a visible
        // Name: three entries are called "Reset", two "Apply" and two "Item". Their Id, Route and
        // Requires text are what tell them apart, so a new entry needs an Id that no other entry
        // uses. Requires describes the UI state that must hold before the control can be used.
        // RequiredRole is set to "pulse:administrator" only on the entries that create or save
        // something.
        options.Elements.AddRange(
        [
            // ------------------------------------------------- navigation

            new UiElement(
                Id: "explorer.nav.trends",
                Product: Product, Route: Everywhere, Component: "nav-button",
                Role: "button", Name: "Trends",
                Does: "Opens the saved-trend browser over the workspace, to pick an " +
                         "existing trend or start a new one. Does NOT open a tab by " +
                         "itself.",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.nav.sources",
                Product: Product, Route: Everywhere, Component: "nav-button",
                Role: "button", Name: "Sources",
                Does: "Opens the Sources tab, where data sources are configured and " +
                         "their health is shown. The first place to look when tags or " +
                         "data are missing.",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.nav.logs",
                Product: Product, Route: Everywhere, Component: "nav-button",
                Role: "button", Name: "Logs",
                Does: "Opens the Logs tab — the raw log stream, filterable by " +
                         "source. Where to go when Activity did not explain something.",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.nav.plugins",
                Product: Product, Route: Everywhere, Component: "nav-button",
                Role: "button", Name: "Plugins",
                Does: "Opens the Plugins tab — the catalog of source plugins this " +
                         "host has discovered, and how many configured sources use " +
                         "each one.",
                VerifiedIn: null),

            new UiElement(
                Id: "explorer.plugins.filter",
                Product: Product, Route: "plugins", Component: "search-input",
                Role: "searchbox", Name: "Filter by name, type, description…",
                Does: "Narrows the plugin catalog to rows whose display name, type " +
                         "name or description matches what is typed.",
                Requires: "the Plugins tab is open"),

            new UiElement(
                Id: "explorer.plugins.refresh",
                Product: Product, Route: "plugins", Component: "button",
                Role: "button", Name: "Refresh",
                Does: "Re-reads the plugin catalog. Use this after dropping a new " +
                         "source-plugin DLL into the host's Plugins folder.",
                Requires: "the Plugins tab is open"),

            // -------------------------------------------------- sidebar

            new UiElement(
                Id: "explorer.trend-browser.new",
                Product: Product, Route: "trend-browser", Component: "button",
                Role: "button", Name: "New trend",
                Does: "Creates a new empty trend and opens it. In the saved-trend " +
                         "browser's toolbar, which the Trends sidebar entry opens.",
                Requires: "the saved-trend browser is open (click Trends)",
                RequiredRole: "pulse:administrator",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend-browser.new-folder",
                Product: Product, Route: "trend-browser", Component: "button",
                Role: "button", Name: "New folder",
                Does: "Creates a folder at the top level of the saved-trend tree " +
                         "and puts it straight into rename mode, so the next thing to " +
                         "do is type its name.",
                Requires: "the saved-trend browser is open",
                RequiredRole: "pulse:administrator",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend-browser.filter",
                Product: Product, Route: "trend-browser", Component: "search-input",
                Role: "searchbox", Name: "Search trends…",
                Does: "Narrows the saved-trend tree to trends and folders whose " +
                         "name matches what is typed. This is a name filter only — it " +
                         "does not search inside trends.",
                Requires: "the saved-trend browser is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend-browser.refresh",
                Product: Product, Route: "trend-browser", Component: "icon-button",
                Role: "button", Name: "Refresh trends",
                Does: "Re-fetches the saved-trend list from the server. Use it when " +
                         "someone else has saved a trend that is not showing yet.",
                Requires: "the saved-trend browser is open",
                VerifiedIn: Harvested),

            // --------------------------------------------------- sources

            new UiElement(
                Id: "explorer.sources.filter",
                Product: Product, Route: "sources", Component: "search-input",
                Role: "searchbox", Name: "Filter sources…",
                Does: "Narrows the page to the sources whose name — or whose type" +
                         " — matches what is typed. Useful on an install with many " +
                         "sources; not needed on a small one.",
                Requires: "the Sources tab is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.sources.refresh", Product: Product, Route: "sources",
                Component: "button", Role: "button", Name: "Refresh",
                Does: "Reloads the source list, including each source's current " +
                         "state. This is how to check whether a source that was " +
                         "starting has come up.",
                Requires: "the Sources tab is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.sources.add-source", Product: Product, Route: "sources",
                Component: "button", Role: "button", Name: "Add Source",
                Does: "Opens a menu of the registered source types; picking one " +
                         "opens the editor to create a source of that type. The type " +
                         "also decides which group the new source appears under, " +
                         "because sources are grouped by their type.",
                Requires: "the Sources tab is open and at least one source type " +
                               "is registered",
                RequiredRole: "pulse:administrator",
                VerifiedIn: Harvested),

            // --------------------------------------------- tag browsing

            new UiElement(
                Id: "explorer.tag-browser.search", Product: Product, Route: "tag-browser",
                Component: "search-input", Role: "searchbox",
                Name: "Search all sources… try unit:bar or area:Boiler",
                Does: "Searches tags by name across every connected source. It " +
                         "also accepts key:value filter tokens such as unit:bar or " +
                         "area:Boiler, so a metadata search can be typed here instead " +
                         "of built in the Filters panel.",
                Requires: "the tag browser is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.toggle-filters", Product: Product,
                Route: "tag-browser", Component: "icon-button", Role: "button",
                Name: "Show filters and all items",
                Does: "Opens the Filters and Group-by panel, for building a " +
                         "filtered and grouped view of tags. Clicking it again returns " +
                         "to the plain tag tree AND clears any grouping and filters " +
                         "that were set.",
                Requires: "the tag browser is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.add-group-level", Product: Product,
                Route: "tag-browser", Component: "icon-button", Role: "button",
                Name: "Add group level",
                Does: "Opens a menu of metadata fields and adds the chosen one as " +
                         "the next level of grouping, nesting the tag tree by that " +
                         "field. Group levels stack, so adding Area then Unit gives a " +
                         "tree of areas containing units.",
                Requires: "the Filters panel is open (click Toggle filters)",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.group-by-reset", Product: Product,
                Route: "tag-browser", Component: "button", Role: "button", Name: "Reset",
                Does: "Clears every grouping level, returning the tag tree to its " +
                         "plain hierarchy. This is the Reset in the GROUP-BY row — it " +
                         "does not touch filters.",
                Requires: "the Filters panel is open and at least one group level " +
                               "was added",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.filters-reset", Product: Product,
                Route: "tag-browser", Component: "button", Role: "button", Name: "Reset",
                Does: "Clears every active metadata filter chip. This is the " +
                         "Reset in the FILTERS row — it does not touch grouping. " +
                         "Same label as the group-by Reset.",
                Requires: "the Filters panel is open and at least one filter is " +
                               "applied",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.reset-search", Product: Product,
                Route: "tag-browser", Component: "button", Role: "button", Name: "Reset",
                Does: "Clears the search text AND any active filters at once. This " +
                         "is the Reset offered in the empty state when a search " +
                         "matched nothing — it is the broadest of the three Resets.",
                Requires: "a search has returned zero results"),

            new UiElement(
                Id: "explorer.tag-browser.dock-add", Product: Product, Route: "tag-browser",
                Component: "button", Role: "button", Name: "Add",
                Does: "Adds the tag currently shown in the detail preview to the " +
                         "selection, or removes it again if it is already added. Its " +
                         "label reads \"Added\" once the tag is in the selection, so " +
                         "the label reflects state rather than the action.",
                Requires: "a tag is focused so its detail preview is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.refresh", Product: Product,
                Route: "tag-browser", Component: "icon-button", Role: "button",
                Name: "Refresh tags",
                Does: "Re-fetches the expanded branches of the tag tree, picking up " +
                         "tags added at the source since the tree was loaded.",
                Requires: "the tag browser is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.tag-browser.retry", Product: Product,
                Route: "tag-browser", Component: "button", Role: "button", Name: "Retry",
                Does: "Retries loading the source list after a failure. If it keeps " +
                         "failing, the problem is the source itself — check the Sources " +
                         "tab.",
                Requires: "the source list failed to load"),

            // ----------------------------------------------------- trend

            new UiElement(
                Id: "explorer.trend.settings", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Trend settings",
                Does: "Opens Trend Settings, for the trend's title, description and " +
                         "stored location, and for deleting it. The trend's title in " +
                         "the header opens the same panel; this gear is the one the map " +
                         "points at.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.save", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Save trend",
                Does: "Saves the trend under its existing name and location. Enabled " +
                         "only when there are unsaved changes — if it is greyed out, " +
                         "there is nothing to save.",
                Requires: "a trend is open with unsaved changes",
                RequiredRole: "pulse:administrator",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.save-as", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Save as a new trend",
                Does: "Saves the trend as a NEW copy at its current name and " +
                         "location, leaving the original as it was. Enabled only after " +
                         "the name or folder has been changed, so renaming comes first " +
                         "and this second.",
                Requires: "an already-saved trend whose name or folder has been " +
                               "changed",
                RequiredRole: "pulse:administrator",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.refresh", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Refresh data",
                Does: "Re-fetches the trend's data for whichever view is showing. " +
                         "Its label reads \"Refresh table\" in table view — same " +
                         "control, wording follows the view.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.grid-mode", Product: Product,
                Route: "trend", Component: "button", Role: "button",
                Name: "Show table",
                Does: "Switches the trend between its chart view and its table " +
                         "view. The label always names where you are going, so it " +
                         "reads \"Show table\" while charts are showing and \"Show " +
                         "charts\" while the table is.",
                Values: new[] { "Charts", "Table" },
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.value-rail", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Show value rail",
                Does: "Opens the value rail down the side of the chart, showing " +
                         "each series' time-weighted average, minimum, maximum and " +
                         "latest value. Not available in table view, where the table " +
                         "already carries the numbers.",
                Requires: "a trend is open in chart view",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.value-rail.export-csv", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Export aggregates as CSV",
                Does: "Downloads the value rail's aggregates as a CSV file — one " +
                         "row per series per frame, with the band, unit, aggregation " +
                         "window, time-weighted average, minimum, maximum and sample " +
                         "count. It exports exactly the rows on show, so a region " +
                         "selection narrows the file the same way it narrows the " +
                         "rail. Disabled while no series are visible.",
                Requires: "the value rail is open with at least one visible " +
                               "series",
                VerifiedIn: null),

            new UiElement(
                Id: "explorer.trend.snap-to-now", Product: Product, Route: "trend",
                Component: "button", Role: "button",
                Name: "Following NOW — click to unpin",
                Does: "Jumps the visible window to the present moment and keeps it " +
                         "following as new data arrives. Once it is following, the " +
                         "label changes to say so and the button goes DISABLED - there " +
                         "is nothing left to snap to, and unpinning happens by panning " +
                         "or setting a range instead.",
                Requires: "a trend is open, Live streaming is on, and the view is " +
                               "NOT already following NOW",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.add-band", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Add band",
                Does: "Adds a band to the trend — the container a set of plotted " +
                         "tags lives in. On an empty trend it is a large button in the " +
                         "middle of the panel; once bands exist it is the slim \"+ Add " +
                         "band\" bar underneath them.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.back-to-stacked", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Back to stacked view",
                Does: "Returns from the one-band-at-a-time tabbed view to the " +
                         "stacked view, where every band is shown at once.",
                Requires: "the trend is in tabbed view",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.open", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Last 1d LIVE",
                Does: "Opens the time-range editor. Its visible text is the CURRENT " +
                         "range rather than a fixed label — it reads \"Last 1h\" when " +
                         "the trend is showing the last hour, and appends LIVE while " +
                         "streaming, so it doubles as the display of what is set. Its " +
                         "title attribute is the stable string \"Edit time range\".",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.live", Product: Product, Route: "trend",
                Component: "toggle-button", Role: "button", Name: "Live",
                Does: "Turns live streaming on or off. With it on, new data arrives " +
                         "as it is recorded; with it off the trend holds still. It is " +
                         "the usual answer to \"my trend has stopped updating\", and " +
                         "Snap to NOW only works while it is on.",
                Requires: "a trend is open"),

            // ------------------------------------------------ time range

            new UiElement(
                Id: "explorer.trend.time-range.tab-relative", Product: Product,
                Route: "trend-time-range", Component: "panel-tab", Role: "tab",
                Name: "Relative",
                Does: "Switches the time-range editor to RELATIVE mode — a window " +
                         "that moves with the clock, like the last hour. This is where " +
                         "the presets and the custom duration live.",
                Requires: "the time-range editor is open"),

            new UiElement(
                Id: "explorer.trend.time-range.tab-absolute", Product: Product,
                Route: "trend-time-range", Component: "panel-tab", Role: "tab",
                Name: "Absolute",
                Does: "Switches the time-range editor to ABSOLUTE mode — a fixed " +
                         "start and end that does not follow the clock. Pick this to " +
                         "pin a trend to a particular shift or incident.",
                Requires: "the time-range editor is open"),

            new UiElement(
                Id: "explorer.trend.time-range.preset-5min", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 5min",
                Does: "Sets the window to the last 5 minutes, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-15min", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 15min",
                Does: "Sets the window to the last 15 minutes, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-1h", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 1h",
                Does: "Sets the window to the last hour, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-4h", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 4h",
                Does: "Sets the window to the last 4 hours, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-12h", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 12h",
                Does: "Sets the window to the last 12 hours, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-24h", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 24h",
                Does: "Sets the window to the last 24 hours, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-7d", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 7d",
                Does: "Sets the window to the last 7 days, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.preset-30d", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Last 30d",
                Does: "Sets the window to the last 30 days, live-updating.",
                Requires: "the time-range editor is open on the Relative tab",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.custom-apply", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Apply",
                Does: "Applies a custom RELATIVE duration — the amount and unit set " +
                         "in the two fields beside it, giving something like \"last 3 " +
                         "days\" that keeps updating. Shares its label with the " +
                         "Absolute tab's Apply.",
                Requires: "the time-range editor is open on the Relative tab, " +
                               "under Custom",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.time-range.absolute-apply", Product: Product,
                Route: "trend-time-range", Component: "button", Role: "button",
                Name: "Apply",
                Does: "Applies a FIXED start and end, pinning the trend to that " +
                         "exact window so it no longer follows the clock. Shares its " +
                         "label with the Relative tab's custom Apply — a different " +
                         "control on a different tab.",
                Requires: "the time-range editor is open on the Absolute tab",
                VerifiedIn: Harvested),

            // ------------------------------------------ bands and frames

            new UiElement(
                Id: "explorer.trend.band.add-item", Product: Product, Route: "trend",
                Component: "button", Role: "button", Name: "Item",
                Does: "Adds a series to a band — a tag plotted over the band's time " +
                         "frame. Each band has its own, so use the one in the band you " +
                         "want the series in. This is the \"+ Item\" on a SERIES band, " +
                         "not the one on the context band, which adds a reference tag " +
                         "instead. Opens the tag picker.",
                Values: null,
                Requires: "a trend is open and its band is expanded",
                RequiredRole: null,
                VerifiedIn: Harvested,
                Repeated: true),

            new UiElement(
                Id: "explorer.trend.context-band.add-ref-tag", Product: Product,
                Route: "trend", Component: "button", Role: "button", Name: "Item",
                Does: "Adds a REFERENCE TAG to the context band — a value shown " +
                         "against wall-clock time for orientation, not a plotted " +
                         "series. Also labelled \"+ Item\", which is why both buttons " +
                         "need distinct ids. Limit of 2.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.context-band.add-frame", Product: Product,
                Route: "trend", Component: "button", Role: "button", Name: "Frame",
                Does: "Adds a comparison frame — a second time window shown " +
                         "alongside the first, for comparing the same tags across two " +
                         "periods. Appears as \"+ Frame\" on the context band.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.context-band.toggle-collapse", Product: Product,
                Route: "trend", Component: "button", Role: "button",
                Name: "Collapse context band",
                Does: "Collapses the context band to a single summary line, or " +
                         "expands it back to the full time ruler and frame view. The " +
                         "label names the action, so it reads \"Expand context band\" " +
                         "once collapsed.",
                Requires: "a trend is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.table.export-csv", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Export this table as CSV",
                Does: "Downloads the ACTIVE table tab's data as a CSV file. It " +
                         "exports the tab in front, not the whole trend, so pick the " +
                         "tab first.",
                Requires: "a trend is open in table view",
                VerifiedIn: Harvested),

            // ----------------------------------------------- item picker

            new UiElement(
                Id: "explorer.trend.item-picker.search", Product: Product,
                Route: "trend-item-picker", Component: "search-input", Role: "searchbox",
                Name: "Filter tags…",
                Does: "Filters the picker's tag list as you type.",
                Requires: "the item picker is open"),

            new UiElement(
                Id: "explorer.trend.item-picker.frame-select", Product: Product,
                Route: "trend-item-picker", Component: "segmented-control",
                Role: "radiogroup", Name: "Attach to frame",
                Does: "Chooses which comparison frame the tags being added will " +
                         "attach to. Its options are this trend's own frames, so there " +
                         "is only something to choose here once more than one frame " +
                         "exists.",
                Requires: "the item picker is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.item-picker.clear", Product: Product,
                Route: "trend-item-picker", Component: "button", Role: "button",
                Name: "Clear",
                Does: "Clears the picker's current tag selection without closing it.",
                Requires: "the item picker is open with at least one tag selected",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "explorer.trend.item-picker.add", Product: Product,
                Route: "trend-item-picker", Component: "button", Role: "button",
                Name: "Add",
                Does: "Adds the selected tags to the band as new plotted series, " +
                         "attached to the chosen frame. The picker STAYS OPEN afterwards " +
                         "so more can be added; close it when done. Its label carries " +
                         "the count, so it reads \"Add 1 item\" with one selected and " +
                         "\"Add items\" with none.",
                Requires: "the item picker is open with at least one tag selected",
                VerifiedIn: Harvested),

            // ------------------------------------------------ band header

            new UiElement(
                Id: "explorer.trend.band.series-legend", Product: Product,
                Route: "trend", Component: "legend", Role: "group",
                Name: "Series legend",
                Does: "The series in a band, one chip each. Clicking a chip opens " +
                         "that series' item editor, where its type, name, unit and " +
                         "visibility live. This is the step before any per-series " +
                         "change. Each band has its own legend, so use the one " +
                         "belonging to the band you care about.",
                Values: null,
                Requires: "a trend is open with at least one series",
                RequiredRole: null,
                VerifiedIn: null,
                Repeated: true),

            new UiElement(
                Id: "explorer.trend.band.properties", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Band properties",
                Does: "Opens a band's settings — its title, height, and the y-axis " +
                         "scaling every series in it shares (auto, linear or log, and " +
                         "whether zero is pinned). One of these sits in each band's " +
                         "header.",
                Values: null,
                Requires: "a trend is open with at least one band",
                RequiredRole: null,
                VerifiedIn: null,
                Repeated: true),

            new UiElement(
                Id: "explorer.trend.band.maximise", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Maximise",
                Does: "Gives a band the whole panel, switching the trend to a " +
                         "tabbed view with one band at a time. Use \"Back to stacked " +
                         "view\" to return. One per band header.",
                Values: null,
                Requires: "a trend is open with at least one band",
                RequiredRole: null,
                VerifiedIn: null,
                Repeated: true),

            new UiElement(
                Id: "explorer.trend.band.move-up", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Move band up",
                Does: "Moves a band one place up the stack. Disabled on the topmost " +
                         "band, so the highlighted example may be greyed out even " +
                         "though the control is right.",
                Values: null,
                Requires: "a trend is open with more than one band",
                RequiredRole: null,
                VerifiedIn: null,
                Repeated: true),

            new UiElement(
                Id: "explorer.trend.band.move-down", Product: Product,
                Route: "trend", Component: "icon-button", Role: "button",
                Name: "Move band down",
                Does: "Moves a band one place down the stack. Disabled on the " +
                         "bottom band.",
                Values: null,
                Requires: "a trend is open with more than one band",
                RequiredRole: null,
                VerifiedIn: null,
                Repeated: true),

            // ----------------------------------------------- item editor

            new UiElement(
                Id: "name", Product: Product, Route: "trend-item-editor",
                Component: "property-editor", Role: "textbox", Name: "Name",
                Does: "Renames the series as it appears in the legend and the value " +
                         "rail. It does NOT rename the underlying tag - this is a label " +
                         "on this trend only.",
                Requires: "a series is selected and its item editor is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "uom", Product: Product, Route: "trend-item-editor",
                Component: "property-editor", Role: "textbox", Name: "Unit",
                Does: "The unit shown against this series' values. Defaults to the " +
                         "tag's own unit from the source, and overriding it here " +
                         "changes only the label, never the numbers.",
                Requires: "a series is selected and its item editor is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "frame", Product: Product, Route: "trend-item-editor",
                Component: "property-editor", Role: "radiogroup", Name: "Frame",
                Does: "Which comparison frame this series is plotted against - the " +
                         "way to move an existing series from one time window to " +
                         "another without re-adding it.",
                Requires: "a series is selected and the trend has more than one " +
                               "frame",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "enabled", Product: Product, Route: "trend-item-editor",
                Component: "property-editor", Role: "switch", Name: "Enabled",
                Does: "Shows or hides this series without removing it from the " +
                         "trend. The quickest answer to \"I want to look at just one of " +
                         "these\".",
                Requires: "a series is selected and its item editor is open",
                VerifiedIn: Harvested),

            new UiElement(
                Id: "type", Product: Product, Route: "trend-item-editor",
                Component: "property-editor", Role: "combobox", Name: "Type",
                Does: "Sets how a series is drawn. Per-series, not per-trend — so " +
                         "\"change the graph type\" means selecting a series first. In " +
                         "the trend item editor, which opens when a series is clicked.",
                Values: new[] { "Line", "Area", "State" },
                Requires: "a series is selected and its item editor is open",
                VerifiedIn: Harvested)
        ]);

        // Concepts are appended only after all the elements, and each gives an Id, the shared
        // Product, a Title and a Body. Bodies use "\n\n" to separate paragraphs. They name
        // controls by their on-screen labels, such as Add Source, Snap to NOW and the Filters
        // panel, never by element id. Renaming a control's label in the element list therefore
        // leaves these texts unchanged unless they are edited too. Like the elements, they are
        // appended after anything the options already hold.
        options.Concepts.AddRange(
        [
            new UiConcept(
                Id: "explorer.what-it-is",
                Product: Product, Title: "What Explorer is for",
                Body: "Explorer browses and trends time-series data. It reads through " +
                      "SOURCES — a Historian source for tag data, an Atlas source for " +
                      "the plant model — and it stores nothing itself. Everything a " +
                      "user sees came from somewhere else, which is why a problem in " +
                      "Explorer is usually a problem in a source.\n\n" +
                      "The workspace is tabbed and can be split into two panes, so a " +
                      "user often has several things open at once. Check what is " +
                      "already open before telling anyone to open something."),

            new UiConcept(
                Id: "explorer.trends",
                Product: Product, Title: "Trends",
                Body: "A trend compares one or more tags over a time window. Each " +
                      "entry in a trend is a series with its own render type — line, " +
                      "area, state band — so \"change the graph type\" is a per-series " +
                      "setting, not a property of the trend.\n\n" +
                      "Trends can be saved and reopened. The Trends sidebar entry opens " +
                      "the picker for saved ones rather than creating a tab directly."),

            new UiConcept(
                Id: "explorer.bands-and-frames",
                Product: Product, Title: "Bands and frames",
                Body: "Two different kinds of container, and confusing them is the " +
                      "most common mistake. A BAND is a horizontal strip holding a set " +
                      "of plotted series; a trend can have several stacked down the " +
                      "panel, each with its own value axis. A FRAME is a time window. " +
                      "Adding a second frame shows the same tags over a second period " +
                      "side by side, which is how one period is compared with another.\n\n" +
                      "So \"add another tag\" means a band item, and \"compare with last " +
                      "week\" means a frame. The context band along the top is where " +
                      "frames are managed, and it also carries up to three reference " +
                      "tags shown against wall-clock time."),

            new UiConcept(
                Id: "explorer.tag-browser",
                Product: Product, Title: "Finding tags",
                Body: "The tag browser searches every connected source at once. " +
                      "Typing a name is the fast path, and it also understands " +
                      "key:value tokens — unit:bar, area:Boiler — so a metadata " +
                      "search can be typed rather than built.\n\n" +
                      "The Filters panel does the same thing with clicks instead, and " +
                      "adds GROUPING: adding Area then Unit as group levels turns the " +
                      "flat list into a tree of areas containing units. Note that " +
                      "closing the Filters panel clears both the filters and the " +
                      "grouping.\n\n" +
                      "An empty tag browser usually means a source problem rather than " +
                      "a search problem — check the Sources tab before refining the " +
                      "search."),

            new UiConcept(
                Id: "explorer.sources",
                Product: Product, Title: "Sources",
                Body: "Every trend reads through a source, and a source that has not " +
                      "deployed cleanly is the most common reason data is missing. The " +
                      "symptom is quiet: the tag browser comes back empty and nothing " +
                      "on screen explains why.\n\n" +
                      "Sources are grouped by their TYPE — Historian, Atlas and so on " +
                      "— and that grouping is derived from each source, so there is " +
                      "nothing to set up first: Add Source, pick the type, and the row " +
                      "appears under it. When someone says they cannot find a tag, or a " +
                      "trend is blank, check Sources before anything else."),

            new UiConcept(
                Id: "explorer.live-and-time",
                Product: Product, Title: "Live data and the time window",
                Body: "Two separate switches that are easy to conflate. The time " +
                      "range decides WHICH window is shown; Live decides whether new " +
                      "data keeps arriving. A relative range like \"Last 1h\" moves " +
                      "with the clock, an absolute range is pinned to fixed " +
                      "timestamps.\n\n" +
                      "Snap to NOW jumps the window to the present and follows it, and " +
                      "it only works while Live is on. So \"my trend has stopped " +
                      "updating\" is usually either Live being off or an absolute range " +
                      "being set."),

            new UiConcept(
                Id: "explorer.activity-vs-logs",
                Product: Product, Title: "Activity or Logs",
                Body: "Two different levels of the same question. Activity is a short, " +
                      "product-level account of what the host has been doing — usually " +
                      "enough on its own. Logs is the raw stream, filterable by source, " +
                      "for when Activity did not explain it.\n\n" +
                      "Send someone to Activity first. Logs is the follow-up, not the " +
                      "starting point.")
        ]);
    }
}
