namespace Selravo.Atlas.Infrastructure.Commissioning
{
    /// <summary>
    /// A fixture examplepack: a named, reusable body of starter
    /// content the operator can install from the Atlas Portal. Lives at
    /// <c>packs/examples/{Name}/</c> beside the Atlas binary as a flat
    /// <c>{Name}.graphs.json</c>; a domain example carries a sibling
    /// <c>{Name}.csv</c> data file pushed into the linked library.
    /// </summary>
    /// <param name="Name">Directory name and identity.</param>
    /// <param name="Title">Human-readable title shown on the card.</param>
    /// <param name="Description">Short description of what the example contains.</param>
    /// <param name="Vertical">Wide vertical bucket (industrial, fintech, logistics, cpg, commercial-real-estate, fleet-management, utilities, agriculture, healthcare, or generic).</param>
    /// <param name="Tags">Open flat tag list for quick filtering, for example ["predictive-maintenance", "turbine"].</param>
    /// <param name="Kind">
    /// <c>domain</c> for a user-facing domain example, <c>library</c> for a
    /// platform-owned library pack the libraries role depends on.
    /// </param>
    /// <param name="RequiredLibraries">Canonical ids of library packages the example needs installed before it can load. Empty for self-contained examples.</param>
    /// <param name="Icon">Optional presentational hint (PrimeIcons class), for example "pi pi-bolt".</param>
    /// <param name="Hidden">
    /// True withdraws the example from the catalog listing entirely. Used to
    /// retire an example from every surface (Portal and MCP) without deleting it.
    /// </param>
    public sealed record ExampleDescriptor(
        string Name,
        string Title,
        string Description,
        string Vertical,
        IReadOnlyList<string> Tags,
        string Kind,
        IReadOnlyList<string> RequiredLibraries,
        string? Icon = null,
        bool Hidden = false
    )
    {
        /// <summary>Kind value for a user-facing domain example.</summary>
        public const string DomainKind = "domain";
        /// <summary>Kind value for a platform-owned library pack.</summary>
        public const string LibraryKind = "library";
    }

    /// <summary>
    /// The persisted commissioning status record (
    /// <c>{dataPath}/atlas/commissioning.json</c>): a tiny JSON file the
    /// Starter writes on the first install-pack and every install-example.
    /// The Portal's commissioning page reads it on every full load to decide
    /// whether to show the install page; the operator can revisit via the
    /// &quot;about&quot; page.
    /// </summary>
    /// <param name="Completed">True when the operator has finished the install-example step. Once true the commissioning page redirects away.</param>
    /// <param name="ImportedExamples">Names of the installed example examplepacks, in install order. Empty when the operator skipped the install step.</param>
    /// <param name="At">UTC timestamp of the first install-pack run.</param>
    /// <param name="AtlasVersion">Atlas release version that first performed the pack install; lets the operator see which version they commissioned at.</param>
    public sealed record CommissioningState(
        bool Completed,
        IReadOnlyList<string> ImportedExamples,
        string At,
        string AtlasVersion
    )
    {
        /// <summary>A fresh, completed state with no examples imported.</summary>
        /// <param name="at">Timestamp of the install.</param>
        /// <param name="version">Atlas release version performing the install.</param>
        public static CommissioningState Fresh(string at, string version) =>
            new(true, Array.Empty<string>(), at, version);
    }

    /// <summary>
    /// DTO returned by GET /api/atlas/commissioning/examples: one entry per
    /// catalog example, with whether it has already been imported (so the
    /// Portal page can show those as checked / disabled).
    /// </summary>
    public sealed record ExampleView(
        ExampleDescriptor Descriptor,
        bool AlreadyImported
    );

    /// <summary>
    /// DTO returned by GET /api/atlas/commissioning/state: the persisted
    /// state plus a convenience flag the Portal uses to decide whether to
    /// surface the commissioning page.
    /// </summary>
    public sealed record CommissioningView(
        bool Commissioned,
        CommissioningState State,
        IReadOnlyList<ExampleView> Examples
    );
}
