using System.ComponentModel.DataAnnotations;
using Selravo.Connect.InfoHub.Client;

namespace Selravo.Connect.InfoHub;

/// <summary>
/// One operator-defined reference to an InfoHub node: the node's <see cref="Kind"/> and its stable
/// id. The reference's map key (its name) is the operator-chosen identity — it becomes part of the
/// catalog path, so it must be unique per instance and stable (renaming a reference orphans the
/// catalogs the host already recorded under the old name). See <see cref="InfoHubOptions.References"/>.
/// </summary>
public sealed class InfoHubReferenceOptions
{
    /// <summary>The kind of InfoHub node this reference resolves to.</summary>
    [Display(Name = "Kind", Order = 1, Description =
        "The kind of InfoHub node this reference roots at: Folder, Metric, or Event.")]
    [Required]
    public InfoHubEntityKind Kind { get; set; }

    /// <summary>The referenced node's stable id (FolderID/MetricID/EventSchemeID, per <see cref="Kind"/>).</summary>
    [Display(Name = "Id", Order = 2, Description =
        "The referenced node's stable id (FolderID/MetricID/EventSchemeID, per Kind).")]
    [Required]
    public int Id { get; set; }
}
