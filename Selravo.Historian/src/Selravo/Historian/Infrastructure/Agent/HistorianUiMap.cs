/*
 * Fills the UI map options with the Historian's built-in entries. There are seventeen UiElement
 * records naming controls an agent can find and act on, and six UiConcept records explaining ideas
 * those controls depend on. AddBuiltIn is the single entry point: it keeps no state and only adds
 * to the two lists on the options it is given. Every element and concept is filed under the same
 * product value, and each id starts with that value followed by a dotted area and name. Elements
 * state their preconditions as plain-language Requires text, and the four actions that create,
 * edit or delete also name the role they need.
 */
using Selravo.Core.Agent.UiMap;

namespace Selravo.Historian.Infrastructure.Agent;

/// <summary>
/// Historian's catalog of named UI elements and navigation concepts for the product-agnostic UI Map (<see cref="UiMapOptions"/>), registered via
/// <c>AddUiMap</c> in <c>HistorianServiceCollectionExtensions</c>.
/// </summary>
/// <remarks>
/// Historian UI is Telerik Blazor (accessibility principlic.md P5), so the entries below name against that library's wrapped, helper-rendered controls
/// (<c>TbButton</c> renders <c>class="wrapped-button …"</c> on a bare <c>&lt;button&gt;</c>, Theme.cs), not each control's internal markup. Selectors
/// stick to <b>attribute selectors and stable <c>id</c>s</b> (principlic.md "Reference Patterns") - a publishing IDE's own picker-inserted
/// <c>tb-picker-element</c> attribute is allowed and must never be added by hand, and no entry below relies on a CSS class that product styling, not
/// identity, defines (which is why no entry uses <c>wrapped-button</c>).
///
/// None of these requires the IDE to implement its <c>IWorkspaceBridge</c> client - pure DOM automation. Nothing here calls an HTTP endpoint either,
/// since this surface has no server-side reader yet (a future per-entry <c>HttpPath</c>/<c>HttpMethod</c> is the seam for adding one).
///
/// Principlic.md explicitly rules out Telerik's own inner element ids as a stable contract (their inner ordering varies), so none of these entries'
/// selectors depends on one: the filter inputs use the wrapper's own provided id (<c>tags-filter</c>/<c>datasets-filter</c>) rather than whatever id
/// Telerik assigns internally, and nav/button elements use the product's own id rather than any theme-generated one.
/// </remarks>
internal static class HistorianUiMap
{
    /// <summary>
    /// Passed as the product argument of every element and concept below. The ids are separate
    /// string literals that only happen to begin with the same text, so renaming this value would
    /// change the product the entries are filed under without touching their ids. The two would
    /// then disagree, so they have to change together.
    /// </summary>
    private const string Product = "historian";
    /// <summary>
    /// Given only to the five navigation entries, in the slot where every other element names a
    /// surface key such as "datasets", "dataset-editor", "tags-catalog" or "tvq-detail". The
    /// navigation entries come from TabPage.razor rather than from a single page, which is why they
    /// take this value instead of a key. A new element confined to one page or drawer needs that
    /// surface's key instead.
    /// </summary>
    private const string Everywhere = "*";

    /// <summary>
    /// Adds the catalog in two steps, elements first and concepts second. Nothing here reads the
    /// lists back, so the order only decides where the entries land. The method keeps no state, so
    /// each call makes the same additions again.
    /// </summary>
    internal static void AddBuiltIn(UiMapOptions options)
    {
        // Each element's positional arguments are, in order: the id; the product; a surface key; a
        // kind such as "NavButton" or "SearchInput"; an ARIA role name such as "button", "link",
        // "searchbox", "textbox" or "radiogroup"; the label or placeholder shown on the control;
        // and a description. Requires describes in words the state the page must be in first, and
        // sometimes how to reach it, as the dataset delete entry does with its hover pencil.
        // Values appears only on the mode toggle, listing its two choices. The TVQ preconditions
        // fit together: Live needs Relative mode, while Refresh and Copy need Live off.
        options.Elements.AddRange(
        [
            // ── Navigation tabs (TabPage.razor) ──
            new UiElement("historian.nav.datasets", Product, Everywhere, "NavButton", "button", "Datasets",
                "Opens (or refocuses) the Datasets tab - the default working surface, listing every dataset with its live write/read rates and an "
                + "inline expandable overview per row."),
            new UiElement("historian.nav.collectors", Product, Everywhere, "NavButton", "button", "Collectors",
                "Opens the Collectors tab - the external agents pushing data into this Historian, one panel per collector with a row per plugin and "
                + "the dataset it writes to."),
            new UiElement("historian.nav.logs", Product, Everywhere, "NavButton", "button", "Logs",
                "Opens the Logs tab - a live tail of the Historian's OWN log output, auto- scrolling to follow new entries. Separate from anything "
                + "a Collector logs."),
            new UiElement("historian.nav.api", Product, Everywhere, "NavItem", "link", "API",
                "Opens Historian's REST API reference (Swagger UI) in a NEW BROWSER TAB. This navigates away from Historian rather than opening a "
                + "tab inside it."),
            new UiElement("historian.nav.i3x", Product, Everywhere, "NavItem", "link", "i3X",
                "Opens the i3X API definition within the same Swagger UI, deep-linked to the i3X document, in a NEW BROWSER TAB. Same reference "
                + "viewer as API, different document preselected."),

            // ── Datasets tab (DatasetsPage.razor) ──
            new UiElement("historian.datasets.filter", Product, "datasets", "SearchInput", "searchbox", "Filter datasets…",
                "Narrows the Datasets catalog to datasets whose name matches what is typed. A name filter only - it does not search inside a "
                + "dataset's tags.", Requires: "the Datasets tab is open"),
            new UiElement("historian.datasets.add", Product, "datasets", "Button", "button", "Add dataset",
                "Opens the dataset editor drawer in create mode, for naming a new dataset and setting its Purge Age, Purge Size, Late Data "
                + "Tolerance and Late Data Age.", Requires: "the Datasets tab is open", RequiredRole: "pulse:administrator"),
            new UiElement("historian.datasets.delete", Product, "dataset-editor", "Button", "button", "Delete dataset",
                "Opens a destructive confirm dialog; on confirm it permanently deletes the dataset and all of its data. Only available once the "
                + "dataset already exists (not in the create-mode drawer opened from Add dataset).",
                Requires:
                    "the dataset editor drawer is open in edit mode - click the edit pencil that appears on hovering a dataset row in the Datasets "
                    + "catalog",
                RequiredRole: "pulse:administrator"),

            // ── Tags tab (TagsGrid.razor) ──
            new UiElement("historian.tags.filter", Product, "tags-catalog", "SearchInput", "searchbox",
                "Filter tags, e.g. name:Pump* is:good value>100",
                "Filters this dataset's tags with a structured expression - by name, quality or value, not just a plain substring match. The info "
                + "icon beside it shows the full field/alias/syntax reference.", Requires: "a dataset's Tags tab is open (click a dataset row in Datasets)"),
            new UiElement("historian.tags.batch-edit", Product, "tags-catalog", "Button", "button", "Edit",
                "Opens the tag editor drawer over every currently selected (checked) tag. A field left the same across all selected tags edits all "
                + "of them at once; a field that already differs shows \"Multiple values\" and is only changed if touched.",
                Requires: "a dataset's Tags tab is open with at least one tag's checkbox selected",
                RequiredRole: "pulse:administrator"),
            new UiElement("historian.tags.batch-delete", Product, "tags-catalog", "Button", "button", "Delete",
                "Opens a destructive confirm dialog; on confirm it permanently deletes every selected tag and its history. Covers a single tag too - "
                + "selecting just one and deleting is the one-element case of the same action.",
                Requires: "a dataset's Tags tab is open with at least one tag's checkbox selected",
                RequiredRole: "pulse:administrator"),

            // ── Tag TVQ detail tab (TvqPage.razor) ──
            new UiElement("historian.tvq.mode-toggle", Product, "tvq-detail", "SelectGroup", "radiogroup", "Time window mode",
                "Switches the TVQ view's time window between RELATIVE (a window that moves with the clock, e.g. the last 5 minutes) and FIXED (a "
                + "pinned start and end that does not follow the clock). Switching mode always exits Live.",
                Values: ["Relative", "Fixed"], Requires: "a tag's TVQ tab is open"),
            new UiElement("historian.tvq.relative-start", Product, "tvq-detail", "TextInput", "textbox", "Start (e.g. -5m)",
                "Sets the start of the RELATIVE time window, as an offset expression like -5m or -1h. Empty means \"now\". Changing it exits Live.",
                Requires: "a tag's TVQ tab is open with the time window in Relative mode"),
            new UiElement("historian.tvq.relative-end", Product, "tvq-detail", "TextInput", "textbox", "End (now)",
                "Sets the end of the RELATIVE time window, as an offset expression. Empty means \"now\". Changing it exits Live.",
                Requires: "a tag's TVQ tab is open with the time window in Relative mode"),
            new UiElement("historian.tvq.live", Product, "tvq-detail", "ToggleButton", "button", "Live",
                "Streams new samples for this tag as they are recorded, appending to the grid and the trend above it. Only available in Relative "
                + "mode - disabled in Fixed. Turning it off (Pause) freezes the view rather than clearing it.", Requires: "a tag's TVQ tab is open with the time window in Relative mode"),
            new UiElement("historian.tvq.refresh", Product, "tvq-detail", "IconButton", "button", "Refresh",
                "Re-issues the sample query for the current time window. Disabled while Live is on, since Live is already keeping the view current.",
                Requires: "a tag's TVQ tab is open and Live is off"),
            new UiElement("historian.tvq.copy", Product, "tvq-detail", "IconButton", "button", "Copy to clipboard",
                "Copies the currently visible samples (Timestamp, Delta, Formatted value, Delta value, Raw, Quality) as tab-separated text, ready "
                + "to paste into a spreadsheet. Disabled while Live is on.", Requires: "a tag's TVQ tab is open and Live is off"),
        ]);

        // Concepts take an id, the product, a title and a body, with no role, precondition or
        // control, so they explain rather than locate anything. Bodies split into paragraphs with
        // a blank line, except the logs concept, which is one paragraph. Several concepts point at
        // elements. What-it-is and collectors both send the troubleshooting of an empty dataset to
        // the Collectors tab that historian.nav.collectors opens. The tags concept repeats the
        // batch-edit rule of historian.tags.batch-edit, so the two texts have to be edited
        // together.
        options.Concepts.AddRange(
        [
            new UiConcept("historian.what-it-is", Product, "What Historian is for",
                "Historian stores time-series data written by Collectors and serves it back for browsing and export. It does not collect data itself "
                + "- a Collector (a separate component, shown read-only in the Collectors tab) pushes samples in via a logging session targeting one "
                + "of Historian's datasets.\n\nSo an empty dataset or a tag with no recent values is usually a Collector problem, not a Historian "
                + "problem - check the Collectors tab for the plugin that should be writing to it."),
            new UiConcept("historian.datasets", Product, "Datasets",
                "A dataset is a container for tags, and every tag belongs to exactly one. Datasets are what a Collector logging session targets, so "
                + "a dataset usually exists before its tags do.\n\nEach dataset carries four config values: Purge Age and Purge Size (when old or "
                + "excess data is discarded, 0 = no limit), and Late Data Tolerance and Late Data Age (how out-of-order data is handled). Expanding "
                + "a dataset's row in the Datasets catalog shows its live overview inline - there is no separate overview tab. Clicking the row "
                + "body (not the chevron) opens that dataset's Tags tab."),
            new UiConcept("historian.tags", Product, "Tags",
                "A tag is one named time series within a dataset. Tags come in two kinds: System tags (Historian's own metrics about the dataset, "
                + "e.g. Dataset.Writes) are read-only; Instance tags are the ones a Collector writes real process data to, and are the only ones "
                + "editable here.\n\nEditing works by SELECTION: check one or more Instance tags then use the batch Edit/Delete actions, or use "
                + "a row's own quick-edit pencil to edit just that one. A field left the same across a batch selection applies to all of them; a "
                + "field that already differs shows \"Multiple values\" and is only changed if touched, leaving the others as they were."),
            new UiConcept("historian.tvq", Product, "Viewing a tag's data (TVQ)",
                "Clicking a tag row opens its TVQ (Timestamp-Value-Quality) tab: every recorded sample in a time window, plus a trend chart above "
                + "the grid for numeric tags.\n\nThe time window is either RELATIVE (moves with the clock, e.g. the last 5 minutes) or FIXED (a "
                + "pinned start and end). Live only works in Relative mode - it streams new samples in as they arrive; turning it off freezes the "
                + "view instead of clearing it. Changing the window, or switching Relative/Fixed, always exits Live first."),
            new UiConcept("historian.collectors", Product, "Collectors",
                "The Collectors tab is READ-ONLY status, not configuration - it shows which external Collector agents have checked in, one panel "
                + "per collector and one row per plugin, with the dataset each plugin writes to and its live writes/s.\n\nThere is nothing to "
                + "create or edit here. If a dataset looks like it should be receiving data but is not, this is where to check whether the "
                + "Collector plugin responsible for it is even connected."),
            new UiConcept("historian.logs", Product, "Logs",
                "A live tail of Historian's OWN log output - what the Historian process itself is doing, not the data flowing through it and not a "
                + "Collector's logs (which are a separate product). Auto-scrolls to follow new entries; scrolling up pauses that."),
        ]);
    }
}
