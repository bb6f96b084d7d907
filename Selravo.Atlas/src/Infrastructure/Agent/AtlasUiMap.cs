/*
 * Builds Atlas's fixed catalogue of named on-screen elements and background concepts, so that Gage
 * can be told what the user can see and what each thing is for. The one method, AddBuiltIn, takes
 * caller-supplied UiMapOptions and adds two sets of entries to it. The first set goes into
 * Elements: navigation buttons, the Domains and Libraries listings and their import pages,
 * workspace launchers, Types view controls, the Instances tree, the Instance Builder's Create menu
 * and Overview's Compile button. The second set goes into Concepts: page-independent explanations
 * such as Domain versus Library and why nothing is live until compiled. The class holds no state,
 * so the result depends only on the options object passed in.
 */
namespace Selravo.Atlas.Infrastructure.Agent;

using Selravo.Core.Agent.UiMap;

/// <summary>
/// The catalogue of what Atlas has on screen, in terms a user or Gage can name.
/// </summary>
/// <remarks>
/// <para>
/// The names chosen here are the names the screen already uses - the
/// header button that says "Create" opens a menu that says (again) "Create", the tab is
/// "Instances", the product is "Atlas". A catalogue that renamed things would have recreated
/// the exact confusion it exists to prevent.
/// </para>
/// <para>
/// Entries are written to be <i>grounded</i> into Gage's prompt, so each states what it IS and
/// what it is <b>for</b>, and the two concepts most often mixed up are distinguished explicitly:
/// a Domain versus a Library, and a Type versus an Instance.
/// </para>
/// <para>
/// Keep it for genuinely named, render-stable things. Anonymous generated rows - property inputs,
/// sidebar child leaves named from their item - are not entries, and should not become any.
/// </para>
/// </remarks>
internal static class AtlasUiMap
{
	/// <summary>
	/// Product tag passed into every UiElement and UiConcept built below. Each entry id also starts
	/// with the same "atlas." text by hand. Changing this value therefore retags every entry but
	/// leaves the ids as they are.
	/// </summary>
	private const string Product = "atlas";
	/// <summary>
	/// Page slot for elements that are not tied to a single page: the navigation buttons and the
	/// workspace launchers. Every other element names its page in this slot instead, such as
	/// "domains", "type-hierarchy" or "overview". Moving an element between the two changes only
	/// this argument.
	/// </summary>
	private const string Everywhere = "*";

	/// <summary>Adds the built-in screen elements and concepts to <paramref name="options"/>.</summary>
	internal static void AddBuiltIn(UiMapOptions options)
	{
		// Each element passes, in order: its dotted id, the product, its page, a kind (such as
		// "nav-button" or "launcher-button"), an accessibility-style role, the visible label and a
		// description. Optional named arguments may follow. MenuItems lists the menu's entries and
		// repeats them inside the description, as on the Types Create menu with its six items, so
		// the two must be edited together. VisibleWhen is plain text describing when the element
		// appears or is disabled. LocalOnly is set only on the five workspace launchers.
		options.Elements.AddRange(new[]
		{
			// ------------------------------------------------------------------ navigation
			new UiElement(
				"atlas.nav.git", Product, Everywhere, "nav-button",
				"button", "Git",
				"Opens the version-control page, where branches are created, switched and merged. Every Version is scoped to one branch, so this is where work is isolated and later brought together."),
			new UiElement(
				"atlas.nav.domains", Product, Everywhere, "nav-button",
				"button", "Domains",
				"Opens the Domains page - the listing of every Domain in the repository. The front door and the tab a fresh start lands on: opening or pinning a Domain here is how modelling work starts, so this is the answer to most \"where do I begin\" questions. The Domains pinned to the working set sit directly under this entry in the sidebar."),
			new UiElement(
				"atlas.nav.libraries", Product, Everywhere, "nav-button",
				"button", "Libraries",
				"Opens the Libraries page - the listing of every Library in the repository: reusable packages of Types only, imported into Domains so shared vocabulary stays consistent. The Libraries pinned to the working set sit directly under this entry in the sidebar."),
			new UiElement(
				"atlas.nav.agents", Product, Everywhere, "nav-button",
				"button", "Agents",
				"Opens the Agents page — the assistants authored in this install, each scoped to particular tasks or domains, and where a new one is created."),
			new UiElement(
				"atlas.nav.skills", Product, Everywhere, "nav-button",
				"button", "Skills",
				"Opens the Skills page - the step-by-step procedures an agent can load, and where a new one is created."),
			new UiElement(
				"atlas.nav.logs", Product, Everywhere, "nav-button",
				"button", "Logs",
				"Opens the Logs tab — the raw server log stream. Where to look when something failed without explaining itself."),
			new UiElement(
				"atlas.nav.api", Product, Everywhere, "nav-item",
				"link", "API",
				"Opens the OpenAPI documentation in a new browser tab. Leaves the app."),
			new UiElement(
				"atlas.nav.i3x", Product, Everywhere, "nav-item",
				"link", "i3X",
				"Opens the documentation for the i3X surface in a new browser tab — the interoperability API, distinct from the main one above. Leaves the app."),

			// ------------------------------------------------------------------ catalogue
			new UiElement(
				"atlas.catalog.domains", Product, "domains",
				"section", "region", "Domains",
				"The list of Domains - a modelled plant, its Types together with the Instances that fill them. Opening a row opens that Domain's workspace; the row's Pin adds it to the working set under Domains in the sidebar. Point here for \"where are my models\"; the individual rows are not separately addressable.",
				VisibleWhen: "the Domains tab is open"),
			new UiElement(
				"atlas.domains.import", Product, "domains",
				"button", "button", "Import",
				"Top-right of the Domains page header, beside Create. Opens the Domain import page for this page's branch, where an exported zip can be dropped and the shipped example Domains are offered underneath it. The empty-state \"Browse examples\" offer opens the same page.",
				VisibleWhen: "the branch is resolved - disabled while it is not"),
			new UiElement(
				"atlas.catalog.libraries", Product, "libraries",
				"section", "region", "Libraries",
				"The list of Libraries - reusable packages of Types only, with no Instances, imported into many Domains so shared vocabulary stays consistent. Opening a row opens that Library's workspace; the row's Pin adds it to the working set under Libraries in the sidebar.",
				VisibleWhen: "the Libraries tab is open"),
			new UiElement(
				"atlas.libraries.import", Product, "libraries",
				"button", "button", "Import",
				"Top-right of the Libraries page header, beside Create. Opens the Library import page for this page's branch, where an exported zip can be dropped and the shipped Library Standards (ISA-88, ISA-95, PackML and more) are offered underneath it. The empty-state \"Browse examples\" offer opens the same page.",
				VisibleWhen: "the branch is resolved - disabled while it is not"),
			new UiElement(
				"atlas.import.domain", Product, "domain-import",
				"section", "region", "Domain import",
				"The Domain import page: drop an exported zip to bring its Domains into this branch, or pick from the shipped example Domains below it. The header names the branch every import on this page lands on.",
				VisibleWhen: "opened from the Domains page's Import button"),
			new UiElement(
				"atlas.import.domain.dropzone", Product, "domain-import",
				"button", "button", "Drop or select import file here",
				"Stages a `.zip` exported from another Atlas instance (or this one) for import - drag-and-drop, or click/Enter/Space to open a file picker. Once staged, the archive's Domains are listed below with a checkbox per one that is new to this branch; a second file replaces the first.",
				VisibleWhen: "the Domain import page is open"),
			new UiElement(
				"atlas.import.domain.open-catalog", Product, "domain-import",
				"button", "button", "Go to Domains",
				"Returns to the Domains page this import page was opened from."),
			new UiElement(
				"atlas.import.library", Product, "library-import",
				"section", "region", "Library import",
				"The Library import page: drop an exported zip to bring its Libraries into this branch, or pick from the shipped Library Standards below it. The header names the branch every import on this page lands on.",
				VisibleWhen: "opened from the Libraries page's Import button"),
			new UiElement(
				"atlas.import.library.dropzone", Product, "library-import",
				"button", "button", "Drop or select import file here",
				"Stages a `.zip` exported from another Atlas instance (or this one) for import - drag-and-drop, or click/Enter/Space to open a file picker. Once staged, the archive's Libraries are listed below with a checkbox per one that is new to this branch; a second file replaces the first.",
				VisibleWhen: "the Library import page is open"),
			new UiElement(
				"atlas.import.library.open-catalog", Product, "library-import",
				"button", "button", "Go to Libraries",
				"Returns to the Libraries page this import page was opened from."),
			new UiElement(
				"atlas.workspace.launcher.overview", Product, Everywhere,
				"launcher-button", "button", "Overview",
				"Opens the Overview view of an opened Version — the Version at a glance, where it is compiled and its Library imports are managed. The landing surface, and the right answer to \"I opened it, now what\".",
				LocalOnly: true, VisibleWhen: "a Domain or Library Version is open in the sidebar"),
			new UiElement(
				"atlas.workspace.launcher.type-hierarchy", Product, Everywhere,
				"launcher-button", "button", "Types",
				"Opens the Types view — every Type defined in this Version, grouped by category. Where a new Type is created and an existing one inspected. Available for both Domains and Libraries.",
				LocalOnly: true, VisibleWhen: "a Domain or Library Version is open in the sidebar"),
			new UiElement(
				"atlas.workspace.launcher.instance-builder", Product, Everywhere,
				"launcher-button", "button", "Instance Builder",
				"Opens the Instance Builder — where the Instance Maps that expand into this Domain's Instances are composed. Domains only: a Library has no Instances, so it offers no such launcher.",
				LocalOnly: true, VisibleWhen: "a DOMAIN Version is open in the sidebar"),
			new UiElement(
				"atlas.workspace.launcher.instance-hierarchy", Product, Everywhere,
				"launcher-button", "button", "Instances",
				"Opens the Instances view — the compiled Instances of this Domain, as a tree. Domains only. Empty until the Version has been compiled, which is the usual reason someone reports seeing nothing here.",
				LocalOnly: true, VisibleWhen: "a DOMAIN Version is open in the sidebar"),
			new UiElement(
				"atlas.workspace.launcher.canvas", Product, Everywhere,
				"launcher-button", "button", "Canvas",
				"Opens the Canvas — a visual map of the Entity Types in this Version and the Relationships between them, and for a Domain its Instances too.",
				LocalOnly: true, VisibleWhen: "a Domain or Library Version is open in the sidebar"),

			// ------------------------------------------------------------------ type hierarchy
			new UiElement(
				"atlas.types.create", Product, "type-hierarchy",
				"menu-button", "button", "Create",
				"THE single entry point for creating anything in a Version's schema. Opens a menu: Property Type, Data Type, Enumeration Type, Entity Type, Relationship Type, Function. \"A new kind of thing\" — a Pump, a Tank — is an ENTITY Type, which is the entry most questions are really asking for.",
				MenuItems: new[] { "Property Type", "Data Type", "Enumeration Type", "Entity Type", "Relationship Type", "Function" },
				VisibleWhen: "the Types view is open, and the Version is not a read-only Library — on one, this single trigger renders disabled and blocks every creation path with it"),
			new UiElement(
				"atlas.types.filter", Product, "type-hierarchy",
				"search-input", "searchbox", "Filter types",
				"Filters the Type tree as you type. The fastest way to answer \"is there already a Type for this\" before creating a duplicate.",
				VisibleWhen: "the Types view is open"),
			new UiElement(
				"atlas.types.hideImported", Product, "type-hierarchy",
				"toggle-button", "button", "Hide imported Types",
				"Hides everything this Version imports from its Libraries, leaving only what is defined in it. An imported Type stays, dimmed, when a Type defined here derives from it.",
				VisibleWhen: "the Types view is open"),
			new UiElement(
				"atlas.types.tree", Product, "type-hierarchy",
				"tree", "treegrid", "Type hierarchy",
				"Every Type in this Version, grouped by category — entity Types, relationship Types, and the value-side categories (Property, Data, Enumeration). Selecting one opens its inspector. On an entity or relationship Type the inspector's Derive button starts a new Type with the selected one as its Base type, the quickest way to make a more specific kind of an existing Type. Unlike the Instances tree this needs no compile: a Type appears as soon as it is authored.",
				VisibleWhen: "the Types view is open"),

			// ------------------------------------------------------------------ instance hierarchy
			new UiElement(
				"atlas.instances.tree", Product, "instance-hierarchy",
				"tree", "region", "Compiled instances",
				"The tree of this Domain's compiled Instances. Selecting one opens its inspector. It shows COMPILED state, so an Instance authored but not yet compiled will not appear — point at Overview's Compile when that is the complaint.",
				VisibleWhen: "the Instances view is open on a Domain Version"),

			// ------------------------------------------------------------------ instance builder
			new UiElement(
				"atlas.instance-builder.create", Product, "instance-builder",
				"menu-button", "button", "Create",
				"Creates Instances and Relationships, one at a time or in bulk through an Instance Map. The single and bulk entries open the SAME drawer — they differ only in which kind the Type picker is pre-filtered to.",
				MenuItems: new[] { "Single Instance", "Entity Instance Map (Bulk)", "Single Relationship", "Relationship Instance Map (Bulk)" },
				VisibleWhen: "the Instance Builder view is open on a Domain Version"),

			// ------------------------------------------------------------------ overview
			new UiElement(
				"atlas.overview.compile", Product, "overview",
				"button", "button", "Compile",
				"Compiles this Version into a live World that answers queries and streams values. Reads \"Recompile\" once it has been compiled before, and is DISABLED when the World is already up to date — so a greyed-out button means there is nothing to apply, not that something is broken.",
				MenuItems: new[] { "Compile", "Recompile" },
				VisibleWhen: "the Overview view is open (these sections are embedded there)")
		});

		// ------------------------------------------------------------------ concepts
		// Grounding, not screen content: these explain what Atlas IS and how its
		// concepts relate, whatever page the user is on.
		options.Concepts.AddRange(new[]
		{
			new UiConcept(
				"atlas.what-it-is", Product, "What Atlas is for",
				"Atlas is where the plant is MODELLED: what kinds of thing exist, how they connect, and which actual instances are out there. It is the vocabulary the rest of Selravo reads through, not a place data is stored.\n\nEverything is versioned in Git, so a user is always working on a branch, and a model does nothing until it is compiled into a World that answers queries and streams values. The workspace is tabbed, so check what is already open before telling anyone to open something."),
			new UiConcept(
				"atlas.catalog", Product, "The Domains and Libraries pages",
				"The front door: the Domains page lists every Domain in the repository and the Libraries page every Library. A user opens one to work on it, or pins it to their working set, which is the list that then appears in the sidebar directly under Domains or Libraries. Each page's Import button opens the matching Domain import / Library import page, where an exported zip can be dropped and the shipped examples of its kind are offered underneath it.\n\nAlmost every \"how do I start\" question resolves to the Domains page, because nothing else can be edited until something is opened from it."),
			new UiConcept(
				"atlas.domain-vs-library", Product, "Domains and Libraries are not the same thing",
				"A DOMAIN is a modelled plant: Types together with the Instances that fill them. It is the primary unit of work.\n\nA LIBRARY is Types ONLY, with no Instances — a reusable package imported into many Domains so shared vocabulary stays consistent.\n\nThis is the distinction users get wrong most often. If someone cannot find Instances, check whether they have opened a Library, where there are none to find."),
			new UiConcept(
				"atlas.versions-and-branches", Product, "Versions and branches",
				"A VERSION is a Domain or Library opened at a specific branch, and its identity is all three together: the kind, the name and the branch. The same Domain open on two branches is two Versions.\n\nThat is why an edit someone cannot see is often an edit on another branch, and why \"which branch am I on\" is worth asking before explaining anything about missing content."),
			new UiConcept(
				"atlas.gage-agents-skills", Product, "Gage, Agents and Skills",
				"GAGE is the built-in assistant in the top bar: it answers questions about the model and can make changes.\n\nAGENTS are assistants authored in this install, scoped to particular tasks or domains. SKILLS are step-by-step procedures an agent can load when a request matches: how to do a job, not permission to do it. What an agent can do is set by its TOOLS.\n\nThe distinction matters when a user asks why an assistant will not do something: the answer is usually the tools it has, or the user's role, not its skills."),
			new UiConcept(
				"atlas.types-then-instances", Product, "Types first, then Instances",
				"Modelling runs in one direction. A TYPE is a kind of thing that can exist — a class in the schema, defining the shape. An INSTANCE is one concrete thing of that Type: one actual tank, line or sensor.\n\nSo a user who wants \"a new pump\" needs to know which they mean. If no Pump Type exists, that comes first, in the Types view. If it does, they want an Instance, in the Instance Builder. Asking which is usually more useful than guessing."),
			new UiConcept(
				"atlas.compile", Product, "Nothing is live until it is compiled",
				"A Version is configuration. Compiling it turns that configuration into a live WORLD which answers queries and streams values.\n\nThis is behind a large share of \"my change did not work\" reports: the edit landed, the World is stale, and the Instances view still shows the old picture. Overview carries the Compile button and says when a recompile is needed. A DISABLED Compile button means the World is already current.")
		});
	}
}
