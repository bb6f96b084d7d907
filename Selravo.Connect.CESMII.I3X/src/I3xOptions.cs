using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Connect.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Connect.CESMII.I3X
{
    /// <summary>
    /// Settings for an i3X connection instance. UI layout is declared via the <c>Selravo.Core.UI</c>
    /// attributes (<see cref="GroupAttribute"/>) - no magic strings in the connector.
    /// </summary>
    public sealed class I3xOptions : IConnectorSettings
    {
        /// <summary>Full i3X API root, including the version path; used verbatim by the connector.</summary>
        [Display(GroupName = "Connection", Name = "Server URL", Order = 1,
            Description = "Full i3X API root, INCLUDING the version path (used verbatim - the connector appends nothing). For a Selravo Historian use https://<host>:4512/i3x/v1; the public demo uses https://api.i3x.dev/v1.",
            Prompt = "e.g. https://localhost:4512/i3x/v1"),
         Required]
        [Group("Connection", Order = 0, Label = "Connection")]
        public string BaseUrl { get; set; } = "";

        /// <summary>Optional namespace URI to restrict browse/bind to a single i3X namespace. Blank = all namespaces returned by the server.</summary>
        [Display(GroupName = "Connection", Name = "Namespace URI", Order = 2,
            Description = "Optional. Restrict browsing to a single i3X namespace URI. Leave blank to browse all.",
            Prompt = "e.g. https://historian.example/historian")]
        public string? NamespaceUri { get; set; }

        /// <summary>Which object type element to use as the binding root. The leaf type ("Tag") holds the data-bearing objects.</summary>
        [Display(GroupName = "Connection", Name = "Object type", Order = 3,
            Description = "i3X object type to publish as binding paths. 'Tag' (the leaf, data-bearing objects) is the usual choice.")]
        [DefaultValue("Tag")]
        public string TypeElementId { get; set; } = "Tag";

        /// <summary>How to treat a composite object - a nested measurement tree (the CESMII shape).</summary>
        [Display(GroupName = "Behaviour", Name = "Composite expansion", Order = 2,
            Description = "How to treat a composite object (a nested measurement tree, the CESMII shape). 'None' binds each object as one value (leaf-tag servers). 'Per-leaf paths' expands each composite into one binding path per measurement. 'Composite columns' keeps one path per object but returns every leaf as a rowset column for a compound datatype.")]
        [DefaultValue(I3xExpansion.None)]
        public I3xExpansion Expansion { get; set; } = I3xExpansion.None;

        /// <summary>How authentication is sent. See <see cref="I3xAuthOptions"/>.</summary>
        [Display(GroupName = "Authentication", Name = "Authentication", Order = 1,
            Description = "How the connector authenticates to the i3X server. i3X does not mandate a scheme; pick the one your server expects.")]
        [Group("Authentication", Order = 1, Label = "Authentication")]
        public I3xAuthOptions Auth { get; set; } = new();

        /// <summary>Default history look-back window used when a GetRange has no explicit start/end.</summary>
        [Display(GroupName = "Behaviour", Name = "Default lookback", Order = 1,
            Description = "History window used for a GetRange with no explicit time bound in its pushdown.")]
        [DefaultValue(typeof(TimeSpan), "01:00:00")]
        [Group("Behaviour", Order = 2, Label = "Behaviour")]
        public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);
    }
}
