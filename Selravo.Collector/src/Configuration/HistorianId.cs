namespace Selravo.Collector.Configuration;

using Selravo.Core.Configuration;

/// <summary>
/// The mint for historian file ids (<c>hst_&lt;token&gt;</c>). <c>hst</c> names the entity and is
/// the surrogate id's prefix by construction
/// (<see cref="SurrogateId.Mint"/> validates the produced id against
/// <see cref="SurrogateId.PatternFor(string)"/>, so the two cannot drift). Host-side mint
/// infrastructure consumed by the migration pipeline's <c>HistoriansStep</c> (ids for records
/// that have none yet), the restore tool, and the pairing provisioner's connect-wizard hook
/// (ids for a connection that chose to be added) - the file never mints (surrogate-id rule 1).
/// </summary>
internal static class HistorianId
{
    /// <summary>The entity prefix, underscore included (<c>"hst_"</c>).</summary>
    public const string Prefix = "hst_";

    /// <summary>A fresh id, e.g. <c>"hst_r4Xk7aB2q"</c>.</summary>
    public static string New() =>
        SurrogateId.Mint(Prefix);

    /// <summary>
    /// A fresh id guaranteed absent from <paramref name="idsInUse"/>. Injected minters may repeat
    /// (a recorded sequence), so the migration data transform draws through this guard to keep id
    /// uniqueness absolute (invariant 6 of the id-migration spec: the transform mints unique).
    /// The sequence is bounded by <paramref name="factory"/> (default: cryptographically random),
    /// since realistic repetitions are rare and a pure function keeps ids collision-free without
    /// plumbing the post-transform set.
    /// </summary>
    public static string MintUnique(ISet<string> idsInUse, Func<string>? factory = null) =>
        SurrogateId.MintUnique(Prefix, idsInUse, factory);
}
