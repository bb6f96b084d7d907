using System.Collections.Generic;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// <b>Everything the migration runner needs to know about one host-owned
/// document</b>.
/// <para>
/// The host declares <see cref="ShippedVersion"/> and supplies its own v0→v1
/// step as a normal <see cref="IDocumentMigration"/>.
/// </para>
/// </summary>
public interface IVersionedDocument
{
    /// <summary>Document file name, e.g. <c>settings.config</c>.</summary>
    string FileName { get; }

    /// <summary>
    /// The version the running product writes. A document claiming a higher
    /// version was produced by a newer product.
    /// </summary>
    SemVer ShippedVersion { get; }

    /// <summary>
    /// Where the host has explicitly declared the customer intent to be.
    /// <para>
    /// Versioning records the version of the shape a file is in; it is not a
    /// preservation test. The test is whether a value is explicitly the
    /// customer's <b>and</b> differs from the shipped product default it now
    /// meets — so defaults are declared, not discovered.
    /// </para>
    /// </summary>
    IReadOnlySet<string> NonDefaultAxes { get; }
}
