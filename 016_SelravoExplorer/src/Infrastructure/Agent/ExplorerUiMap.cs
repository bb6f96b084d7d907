using Selravo.Core.Agent.UiMap;

namespace Selravo.Explorer.Infrastructure.Agent;

/// <summary>
/// Explorer's own contribution to the UI map: its controls, findable by a
/// stable id, and the concepts an agent should know before it clicks them.
/// </summary>
internal static class ExplorerUiMap
{
    private const string Product = "explorer";
    private const string Everywhere = "*";

    private const string Harvested = "dev-1.4 · 2026-09-02 local harvest";

    /// <summary>
    /// Adds Explorer's components to the map, then its concepts.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        options.Elements.AddRange(
        [
            // ------------------------------------------------- navigation

            new UiElement(
                ElementId: "explorer.nav.trends",
                Product: Product, Step: Everywhere, Role: "nav-button",
                Control: "button", Label: "Trends",
                Purpose: "Opens the saved-trend browser over the workspace, to pick an " +
                         "existing trend or start a new one. Does NOT open a tab by " +
                         "itself.",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.nav.sources",
                Product: Product, Step: Everywhere, Role: "nav-button",
                Control: "button", Label: "Sources",
                Purpose: "Opens the Sources tab, where data sources are configured and " +
                         "their health is shown. The first place to look when tags or " +
                         "data are missing.",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.nav.logs",
                Product: Product, Step: Everywhere, Role: "nav-button",
                Control: "button", Label: "Logs",
                Purpose: "Opens the Logs tab — the raw log stream, filterable by " +
                         "source. Where to go when Activity did not explain something.",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.nav.plugins",
                Product: Product, Step: Everywhere, Role: "nav-button",
                Control: "button", Label: "Plugins",
                Purpose: "Opens the Plugins tab — the catalog of source plugins this " +
                         "host has discovered, and how many configured sources use " +
                         "each one.",
                Harvested: null),

            new UiElement(
                ElementId: "explorer.plugins.filter",
                Product: Product, Step: "plugins", Role: "search-input",
                Control: "searchbox", Label: "Filter by name, type, description…",
                Purpose: "Narrows the plugin catalog to rows whose display name, type " +
                         "name or description matches what is typed.",
                Preconditions: "the Plugins tab is open"),

            new UiElement(
                ElementId: "explorer.plugins.refresh",
                Product: Product, Step: "plugins", Role: "button",
                Control: "button", Label: "Refresh",
                Purpose: "Re-reads the plugin catalog. Use this after dropping a new " +
                         "source-plugin DLL into the host's Plugins folder.",
                Preconditions: "the Plugins tab is open"),

            // -------------------------------------------------- sidebar

            new UiElement(
                ElementId: "explorer.trend-browser.new",
                Product: Product, Step: "trend-browser", Role: "button",
                Control: "button", Label: "New trend",
                Purpose: "Creates a new empty trend and opens it. In the saved-trend " +
                         "browser's toolbar, which the Trends sidebar entry opens.",
                Preconditions: "the saved-trend browser is open (click Trends)",
                RequiresPermissions: "pulse:administrator",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend-browser.new-folder",
                Product: Product, Step: "trend-browser", Role: "button",
                Control: "button", Label: "New folder",
                Purpose: "Creates a folder at the top level of the saved-trend tree " +
                         "and puts it straight into rename mode, so the next thing to " +
                         "do is type its name.",
                Preconditions: "the saved-trend browser is open",
                RequiresPermissions: "pulse:administrator",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend-browser.filter",
                Product: Product, Step: "trend-browser", Role: "search-input",
                Control: "searchbox", Label: "Search trends…",
                Purpose: "Narrows the saved-trend tree to trends and folders whose " +
                         "name matches what is typed. This is a name filter only — it " +
                         "does not search inside trends.",
                Preconditions: "the saved-trend browser is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend-browser.refresh",
                Product: Product, Step: "trend-browser", Role: "icon-button",
                Control: "button", Label: "Refresh trends",
                Purpose: "Re-fetches the saved-trend list from the server. Use it when " +
                         "someone else has saved a trend that is not showing yet.",
                Preconditions: "the saved-trend browser is open",
                Harvested: Harvested),

            // --------------------------------------------------- sources

            new UiElement(
                ElementId: "explorer.sources.filter",
                Product: Product, Step: "sources", Role: "search-input",
                Control: "searchbox", Label: "Filter sources…",
                Purpose: "Narrows the page to the sources whose name — or whose type" +
                         " — matches what is typed. Useful on an install with many " +
                         "sources; not needed on a small one.",
                Preconditions: "the Sources tab is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.sources.refresh", Product: Product, Step: "sources",
                Role: "button", Control: "button", Label: "Refresh",
                Purpose: "Reloads the source list, including each source's current " +
                         "state. This is how to check whether a source that was " +
                         "starting has come up.",
                Preconditions: "the Sources tab is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.sources.add-source", Product: Product, Step: "sources",
                Role: "button", Control: "button", Label: "Add Source",
                Purpose: "Opens a menu of the registered source types; picking one " +
                         "opens the editor to create a source of that type. The type " +
                         "also decides which group the new source appears under, " +
                         "because sources are grouped by their type.",
                Preconditions: "the Sources tab is open and at least one source type " +
                               "is registered",
                RequiresPermissions: "pulse:administrator",
                Harvested: Harvested),

            // --------------------------------------------- tag browsing

            new UiElement(
                ElementId: "explorer.tag-browser.search", Product: Product, Step: "tag-browser",
                Role: "search-input", Control: "searchbox",
                Label: "Search all sources… try unit:bar or area:Boiler",
                Purpose: "Searches tags by name across every connected source. It " +
                         "also accepts key:value filter tokens such as unit:bar or " +
                         "area:Boiler, so a metadata search can be typed here instead " +
                         "of built in the Filters panel.",
                Preconditions: "the tag browser is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.toggle-filters", Product: Product,
                Step: "tag-browser", Role: "icon-button", Control: "button",
                Label: "Show filters and all items",
                Purpose: "Opens the Filters and Group-by panel, for building a " +
                         "filtered and grouped view of tags. Clicking it again returns " +
                         "to the plain tag tree AND clears any grouping and filters " +
                         "that were set.",
                Preconditions: "the tag browser is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.add-group-level", Product: Product,
                Step: "tag-browser", Role: "icon-button", Control: "button",
                Label: "Add group level",
                Purpose: "Opens a menu of metadata fields and adds the chosen one as " +
                         "the next level of grouping, nesting the tag tree by that " +
                         "field. Group levels stack, so adding Area then Unit gives a " +
                         "tree of areas containing units.",
                Preconditions: "the Filters panel is open (click Toggle filters)",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.group-by-reset", Product: Product,
                Step: "tag-browser", Role: "button", Control: "button", Label: "Reset",
                Purpose: "Clears every grouping level, returning the tag tree to its " +
                         "plain hierarchy. This is the Reset in the GROUP-BY row — it " +
                         "does not touch filters.",
                Preconditions: "the Filters panel is open and at least one group level " +
                               "was added",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.filters-reset", Product: Product,
                Step: "tag-browser", Role: "button", Control: "button", Label: "Reset",
                Purpose: "Clears every active metadata filter chip. This is the " +
                         "Reset in the FILTERS row — it does not touch grouping. " +
                         "Same label as the group-by Reset.",
                Preconditions: "the Filters panel is open and at least one filter is " +
                               "applied",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.reset-search", Product: Product,
                Step: "tag-browser", Role: "button", Control: "button", Label: "Reset",
                Purpose: "Clears the search text AND any active filters at once. This " +
                         "is the Reset offered in the empty state when a search " +
                         "matched nothing — it is the broadest of the three Resets.",
                Preconditions: "a search has returned zero results"),

            new UiElement(
                ElementId: "explorer.tag-browser.dock-add", Product: Product, Step: "tag-browser",
                Role: "button", Control: "button", Label: "Add",
                Purpose: "Adds the tag currently shown in the detail preview to the " +
                         "selection, or removes it again if it is already added. Its " +
                         "label reads \"Added\" once the tag is in the selection, so " +
                         "the label reflects state rather than the action.",
                Preconditions: "a tag is focused so its detail preview is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.refresh", Product: Product,
                Step: "tag-browser", Role: "icon-button", Control: "button",
                Label: "Refresh tags",
                Purpose: "Re-fetches the expanded branches of the tag tree, picking up " +
                         "tags added at the source since the tree was loaded.",
                Preconditions: "the tag browser is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.tag-browser.retry", Product: Product,
                Step: "tag-browser", Role: "button", Control: "button", Label: "Retry",
                Purpose: "Retries loading the source list after a failure. If it keeps " +
                         "failing, the problem is the source itself — check the Sources " +
                         "tab.",
                Preconditions: "the source list failed to load"),

            // ----------------------------------------------------- trend

            new UiElement(
                ElementId: "explorer.trend.settings", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Trend settings",
                Purpose: "Opens Trend Settings, for the trend's title, description and " +
                         "stored location, and for deleting it. The trend's title in " +
                         "the header opens the same panel; this gear is the one the map " +
                         "points at.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.save", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Save trend",
                Purpose: "Saves the trend under its existing name and location. Enabled " +
                         "only when there are unsaved changes — if it is greyed out, " +
                         "there is nothing to save.",
                Preconditions: "a trend is open with unsaved changes",
                RequiresPermissions: "pulse:administrator",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.save-as", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Save as a new trend",
                Purpose: "Saves the trend as a NEW copy at its current name and " +
                         "location, leaving the original as it was. Enabled only after " +
                         "the name or folder has been changed, so renaming comes first " +
                         "and this second.",
                Preconditions: "an already-saved trend whose name or folder has been " +
                               "changed",
                RequiresPermissions: "pulse:administrator",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.refresh", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Refresh data",
                Purpose: "Re-fetches the trend's data for whichever view is showing. " +
                         "Its label reads \"Refresh table\" in table view — same " +
                         "control, wording follows the view.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.grid-mode", Product: Product,
                Step: "trend", Role: "button", Control: "button",
                Label: "Show table",
                Purpose: "Switches the trend between its chart view and its table " +
                         "view. The label always names where you are going, so it " +
                         "reads \"Show table\" while charts are showing and \"Show " +
                         "charts\" while the table is.",
                State: new[] { "Charts", "Table" },
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.value-rail", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Show value rail",
                Purpose: "Opens the value rail down the side of the chart, showing " +
                         "each series' time-weighted average, minimum, maximum and " +
                         "latest value. Not available in table view, where the table " +
                         "already carries the numbers.",
                Preconditions: "a trend is open in chart view",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.value-rail.export-csv", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Export aggregates as CSV",
                Purpose: "Downloads the value rail's aggregates as a CSV file — one " +
                         "row per series per frame, with the band, unit, aggregation " +
                         "window, time-weighted average, minimum, maximum and sample " +
                         "count. It exports exactly the rows on show, so a region " +
                         "selection narrows the file the same way it narrows the " +
                         "rail. Disabled while no series are visible.",
                Preconditions: "the value rail is open with at least one visible " +
                               "series",
                Harvested: null),

            new UiElement(
                ElementId: "explorer.trend.snap-to-now", Product: Product, Step: "trend",
                Role: "button", Control: "button",
                Label: "Following NOW — click to unpin",
                Purpose: "Jumps the visible window to the present moment and keeps it " +
                         "following as new data arrives. Once it is following, the " +
                         "label changes to say so and the button goes DISABLED - there " +
                         "is nothing left to snap to, and unpinning happens by panning " +
                         "or setting a range instead.",
                Preconditions: "a trend is open, Live streaming is on, and the view is " +
                               "NOT already following NOW",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.add-band", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Add band",
                Purpose: "Adds a band to the trend — the container a set of plotted " +
                         "tags lives in. On an empty trend it is a large button in the " +
                         "middle of the panel; once bands exist it is the slim \"+ Add " +
                         "band\" bar underneath them.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.back-to-stacked", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Back to stacked view",
                Purpose: "Returns from the one-band-at-a-time tabbed view to the " +
                         "stacked view, where every band is shown at once.",
                Preconditions: "the trend is in tabbed view",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.open", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Last 1d LIVE",
                Purpose: "Opens the time-range editor. Its visible text is the CURRENT " +
                         "range rather than a fixed label — it reads \"Last 1h\" when " +
                         "the trend is showing the last hour, and appends LIVE while " +
                         "streaming, so it doubles as the display of what is set. Its " +
                         "title attribute is the stable string \"Edit time range\".",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.live", Product: Product, Step: "trend",
                Role: "toggle-button", Control: "button", Label: "Live",
                Purpose: "Turns live streaming on or off. With it on, new data arrives " +
                         "as it is recorded; with it off the trend holds still. It is " +
                         "the usual answer to \"my trend has stopped updating\", and " +
                         "Snap to NOW only works while it is on.",
                Preconditions: "a trend is open"),

            // ------------------------------------------------ time range

            new UiElement(
                ElementId: "explorer.trend.time-range.tab-relative", Product: Product,
                Step: "trend-time-range", Role: "panel-tab", Control: "tab",
                Label: "Relative",
                Purpose: "Switches the time-range editor to RELATIVE mode — a window " +
                         "that moves with the clock, like the last hour. This is where " +
                         "the presets and the custom duration live.",
                Preconditions: "the time-range editor is open"),

            new UiElement(
                ElementId: "explorer.trend.time-range.tab-absolute", Product: Product,
                Step: "trend-time-range", Role: "panel-tab", Control: "tab",
                Label: "Absolute",
                Purpose: "Switches the time-range editor to ABSOLUTE mode — a fixed " +
                         "start and end that does not follow the clock. Pick this to " +
                         "pin a trend to a particular shift or incident.",
                Preconditions: "the time-range editor is open"),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-5min", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 5min",
                Purpose: "Sets the window to the last 5 minutes, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-15min", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 15min",
                Purpose: "Sets the window to the last 15 minutes, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-1h", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 1h",
                Purpose: "Sets the window to the last hour, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-4h", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 4h",
                Purpose: "Sets the window to the last 4 hours, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-12h", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 12h",
                Purpose: "Sets the window to the last 12 hours, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-24h", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 24h",
                Purpose: "Sets the window to the last 24 hours, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-7d", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 7d",
                Purpose: "Sets the window to the last 7 days, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.preset-30d", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Last 30d",
                Purpose: "Sets the window to the last 30 days, live-updating.",
                Preconditions: "the time-range editor is open on the Relative tab",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.custom-apply", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Apply",
                Purpose: "Applies a custom RELATIVE duration — the amount and unit set " +
                         "in the two fields beside it, giving something like \"last 3 " +
                         "days\" that keeps updating. Shares its label with the " +
                         "Absolute tab's Apply.",
                Preconditions: "the time-range editor is open on the Relative tab, " +
                               "under Custom",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.time-range.absolute-apply", Product: Product,
                Step: "trend-time-range", Role: "button", Control: "button",
                Label: "Apply",
                Purpose: "Applies a FIXED start and end, pinning the trend to that " +
                         "exact window so it no longer follows the clock. Shares its " +
                         "label with the Relative tab's custom Apply — a different " +
                         "control on a different tab.",
                Preconditions: "the time-range editor is open on the Absolute tab",
                Harvested: Harvested),

            // ------------------------------------------ bands and frames

            new UiElement(
                ElementId: "explorer.trend.band.add-item", Product: Product, Step: "trend",
                Role: "button", Control: "button", Label: "Item",
                Purpose: "Adds a series to a band — a tag plotted over the band's time " +
                         "frame. Each band has its own, so use the one in the band you " +
                         "want the series in. This is the \"+ Item\" on a SERIES band, " +
                         "not the one on the context band, which adds a reference tag " +
                         "instead. Opens the tag picker.",
                State: null,
                Preconditions: "a trend is open and its band is expanded",
                RequiresPermissions: null,
                Harvested: Harvested,
                true),

            new UiElement(
                ElementId: "explorer.trend.context-band.add-ref-tag", Product: Product,
                Step: "trend", Role: "button", Control: "button", Label: "Item",
                Purpose: "Adds a REFERENCE TAG to the context band — a value shown " +
                         "against wall-clock time for orientation, not a plotted " +
                         "series. Also labelled \"+ Item\", which is why both buttons " +
                         "need distinct ids. Limit of 2.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.context-band.add-frame", Product: Product,
                Step: "trend", Role: "button", Control: "button", Label: "Frame",
                Purpose: "Adds a comparison frame — a second time window shown " +
                         "alongside the first, for comparing the same tags across two " +
                         "periods. Appears as \"+ Frame\" on the context band.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.context-band.toggle-collapse", Product: Product,
                Step: "trend", Role: "button", Control: "button",
                Label: "Collapse context band",
                Purpose: "Collapses the context band to a single summary line, or " +
                         "expands it back to the full time ruler and frame view. The " +
                         "label names the action, so it reads \"Expand context band\" " +
                         "once collapsed.",
                Preconditions: "a trend is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.table.export-csv", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Export this table as CSV",
                Purpose: "Downloads the ACTIVE table tab's data as a CSV file. It " +
                         "exports the tab in front, not the whole trend, so pick the " +
                         "tab first.",
                Preconditions: "a trend is open in table view",
                Harvested: Harvested),

            // ----------------------------------------------- item picker

            new UiElement(
                ElementId: "explorer.trend.item-picker.search", Product: Product,
                Step: "trend-item-picker", Role: "search-input", Control: "searchbox",
                Label: "Filter tags…",
                Purpose: "Filters the picker's tag list as you type.",
                Preconditions: "the item picker is open"),

            new UiElement(
                ElementId: "explorer.trend.item-picker.frame-select", Product: Product,
                Step: "trend-item-picker", Role: "segmented-control",
                Control: "radiogroup", Label: "Attach to frame",
                Purpose: "Chooses which comparison frame the tags being added will " +
                         "attach to. Its options are this trend's own frames, so there " +
                         "is only something to choose here once more than one frame " +
                         "exists.",
                Preconditions: "the item picker is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.item-picker.clear", Product: Product,
                Step: "trend-item-picker", Role: "button", Control: "button",
                Label: "Clear",
                Purpose: "Clears the picker's current tag selection without closing it.",
                Preconditions: "the item picker is open with at least one tag selected",
                Harvested: Harvested),

            new UiElement(
                ElementId: "explorer.trend.item-picker.add", Product: Product,
                Step: "trend-item-picker", Role: "button", Control: "button",
                Label: "Add",
                Purpose: "Adds the selected tags to the band as new plotted series, " +
                         "attached to the chosen frame. The picker STAYS OPEN afterwards " +
                         "so more can be added; close it when done. Its label carries " +
                         "the count, so it reads \"Add 1 item\" with one selected and " +
                         "\"Add items\" with none.",
                Preconditions: "the item picker is open with at least one tag selected",
                Harvested: Harvested),

            // ------------------------------------------------ band header

            new UiElement(
                ElementId: "explorer.trend.band.series-legend", Product: Product,
                Step: "trend", Role: "legend", Control: "group",
                Label: "Series legend",
                Purpose: "The series in a band, one chip each. Clicking a chip opens " +
                         "that series' item editor, where its type, name, unit and " +
                         "visibility live. This is the step before any per-series " +
                         "change. Each band has its own legend, so use the one " +
                         "belonging to the band you care about.",
                State: null,
                Preconditions: "a trend is open with at least one series",
                RequiresPermissions: null,
                Harvested: null,
                true),

            new UiElement(
                ElementId: "explorer.trend.band.properties", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Band properties",
                Purpose: "Opens a band's settings — its title, height, and the y-axis " +
                         "scaling every series in it shares (auto, linear or log, and " +
                         "whether zero is pinned). One of these sits in each band's " +
                         "header.",
                State: null,
                Preconditions: "a trend is open with at least one band",
                RequiresPermissions: null,
                Harvested: null,
                true),

            new UiElement(
                ElementId: "explorer.trend.band.maximise", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Maximise",
                Purpose: "Gives a band the whole panel, switching the trend to a " +
                         "tabbed view with one band at a time. Use \"Back to stacked " +
                         "view\" to return. One per band header.",
                State: null,
                Preconditions: "a trend is open with at least one band",
                RequiresPermissions: null,
                Harvested: null,
                true),

            new UiElement(
                ElementId: "explorer.trend.band.move-up", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Move band up",
                Purpose: "Moves a band one place up the stack. Disabled on the topmost " +
                         "band, so the highlighted example may be greyed out even " +
                         "though the control is right.",
                State: null,
                Preconditions: "a trend is open with more than one band",
                RequiresPermissions: null,
                Harvested: null,
                true),

            new UiElement(
                ElementId: "explorer.trend.band.move-down", Product: Product,
                Step: "trend", Role: "icon-button", Control: "button",
                Label: "Move band down",
                Purpose: "Moves a band one place down the stack. Disabled on the " +
                         "bottom band.",
                State: null,
                Preconditions: "a trend is open with more than one band",
                RequiresPermissions: null,
                Harvested: null,
                true),

            // ----------------------------------------------- item editor

            new UiElement(
                ElementId: "name", Product: Product, Step: "trend-item-editor",
                Role: "property-editor", Control: "textbox", Label: "Name",
                Purpose: "Renames the series as it appears in the legend and the value " +
                         "rail. It does NOT rename the underlying tag - this is a label " +
                         "on this trend only.",
                Preconditions: "a series is selected and its item editor is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "uom", Product: Product, Step: "trend-item-editor",
                Role: "property-editor", Control: "textbox", Label: "Unit",
                Purpose: "The unit shown against this series' values. Defaults to the " +
                         "tag's own unit from the source, and overriding it here " +
                         "changes only the label, never the numbers.",
                Preconditions: "a series is selected and its item editor is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "frame", Product: Product, Step: "trend-item-editor",
                Role: "property-editor", Control: "radiogroup", Label: "Frame",
                Purpose: "Which comparison frame this series is plotted against - the " +
                         "way to move an existing series from one time window to " +
                         "another without re-adding it.",
                Preconditions: "a series is selected and the trend has more than one " +
                               "frame",
                Harvested: Harvested),

            new UiElement(
                ElementId: "enabled", Product: Product, Step: "trend-item-editor",
                Role: "property-editor", Control: "switch", Label: "Enabled",
                Purpose: "Shows or hides this series without removing it from the " +
                         "trend. The quickest answer to \"I want to look at just one of " +
                         "these\".",
                Preconditions: "a series is selected and its item editor is open",
                Harvested: Harvested),

            new UiElement(
                ElementId: "type", Product: Product, Step: "trend-item-editor",
                Role: "property-editor", Control: "combobox", Label: "Type",
                Purpose: "Sets how a series is drawn. Per-series, not per-trend — so " +
                         "\"change the graph type\" means selecting a series first. In " +
                         "the trend item editor, which opens when a series is clicked.",
                State: new[] { "Line", "Area", "State" },
                Preconditions: "a series is selected and its item editor is open",
                Harvested: Harvested)
        ]);

        options.Concepts.AddRange(
        [
            new UiConcept(
                ConceptKey: "explorer.what-it-is",
                Product: Product, Subject: "What Explorer is for",
                Body: "Explorer browses and trends time-series data. It reads through " +
                      "SOURCES — a Historian source for tag data, an Atlas source for " +
                      "the plant model — and it stores nothing itself. Everything a " +
                      "user sees came from somewhere else, which is why a problem in " +
                      "Explorer is usually a problem in a source.\n\n" +
                      "The workspace is tabbed and can be split into two panes, so a " +
                      "user often has several things open at once. Check what is " +
                      "already open before telling anyone to open something."),

            new UiConcept(
                ConceptKey: "explorer.trends",
                Product: Product, Subject: "Trends",
                Body: "A trend compares one or more tags over a time window. Each " +
                      "entry in a trend is a series with its own render type — line, " +
                      "area, state band — so \"change the graph type\" is a per-series " +
                      "setting, not a property of the trend.\n\n" +
                      "Trends can be saved and reopened. The Trends sidebar entry opens " +
                      "the picker for saved ones rather than creating a tab directly."),

            new UiConcept(
                ConceptKey: "explorer.bands-and-frames",
                Product: Product, Subject: "Bands and frames",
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
                ConceptKey: "explorer.tag-browser",
                Product: Product, Subject: "Finding tags",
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
                ConceptKey: "explorer.sources",
                Product: Product, Subject: "Sources",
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
                ConceptKey: "explorer.live-and-time",
                Product: Product, Subject: "Live data and the time window",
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
                ConceptKey: "explorer.activity-vs-logs",
                Product: Product, Subject: "Activity or Logs",
                Body: "Two different levels of the same question. Activity is a short, " +
                      "product-level account of what the host has been doing — usually " +
                      "enough on its own. Logs is the raw stream, filterable by source, " +
                      "for when Activity did not explain it.\n\n" +
                      "Send someone to Activity first. Logs is the follow-up, not the " +
                      "starting point.")
        ]);
    }
}
