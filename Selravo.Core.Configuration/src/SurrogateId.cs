namespace Selravo.Core.Configuration;

/// <summary>
/// Mints the surrogate identifiers of the <c>&lt;PREFIX&gt;&lt;hex6&gt;</c> form:
/// a prefix that identifies the minting product, then six lowercase hex characters - the first six of
/// a <c>Guid</c>'s "N" rendering.
/// </summary>
/// <remarks>
/// The one place a surrogate id comes from. Each product owns its own prefixes and the policy of
/// when one is minted - so this holds none: it is handed the prefix and draws the six hex
/// characters behind it.
/// </remarks>
public static class SurrogateId
{
    /// <summary>The hex digits behind a prefix.</summary>
    /// <remarks>
    /// 24 bits. Retuning the width changes every minted id, hence a library constant every product
    /// derives from rather than one each.
    /// </remarks>
    public const int HexLength = 6;

    /// <summary>
    /// How many draws <see cref="MintUnique"/> makes before it gives up.
    /// </summary>
    public const int MaxAttempts = 100;

    /// <summary>
    /// Mints one id: <paramref name="prefix"/> followed by the first <see cref="HexLength"/> hex
    /// characters of a new <c>Guid</c>. A blank prefix is rejected.
    /// </summary>
    public static string Mint(string prefix)
    {
        // Whitespace counts as blank: a prefix of spaces would make an id no product could be
        // traced to.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new ArgumentException(
                "A surrogate-id prefix is required: it is what makes a minted id attributable to the " +
                "product that minted it, so an unprefixed key is not a valid surrogate.", nameof(prefix));
        }

        // Six hex characters give 16,777,216 values per prefix; collisions across a large set are
        // likely enough that MintUnique retries.
        return prefix + Guid.NewGuid().ToString("N")[..SurrogateId.HexLength];
    }

    /// <summary>
    /// As <see cref="Mint(string)"/>, retried until the id is not already in
    /// <paramref name="idsInUse"/>, which it then joins - so a batch of keys minted in one pass is
    /// pairwise distinct.
    /// </summary>
    /// <param name="prefix">The product prefix.</param>
    /// <param name="idsInUse">The ids already taken; <b>mutated</b> - every returned id is added.</param>
    /// <param name="factory">
    /// Draws one candidate id. Defaults to <see cref="Mint(string)"/> with <paramref name="prefix"/>.
    /// </param>
    public static string MintUnique(
        string prefix,
        ISet<string> idsInUse,
        Func<string>? factory = null)
    {
        // Prefix is not checked here; a blank prefix only fails when the default factory calls
        // Mint.
        ArgumentNullException.ThrowIfNull(idsInUse);

        factory ??= () => Mint(prefix);

        // Bounded so a nearly full id space or a factory returning a constant ends in an exception
        // instead of looping forever.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var candidate = factory();
            // Add both tests and reserves the id, so a failed draw leaves the set unchanged and a
            // returned id is already recorded.
            if (idsInUse.Add(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException(
            $"Could not mint a unique '{prefix}' surrogate id after {MaxAttempts} attempts.");
    }
}
