namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// Resolves a "model/logicalId" handle — as carried in OIDC <c>client_id</c> and OAuth
/// <c>username</c> — to the provider instance and logical model it names.
/// </summary>
public sealed class GageModelIndex
{
    /// <summary>
    /// Ordinal comparison, so handles match case-sensitively and exactly as built below, with no
    /// trimming or normalising.
    /// </summary>
    private readonly Dictionary<string, GageModelResolution> _byHandle = new( StringComparer.Ordinal );

    public GageModelIndex( IEnumerable<GageProvider> providers )
    {
        foreach (var provider in providers)
            foreach (var model in provider.Models)
                _byHandle[$"{provider.Id}/{model.Id}"] = new GageModelResolution( provider, model );
    }

    /// <summary>
    /// An unknown handle returns false and leaves the resolution as the struct default, with a null
    /// Provider and Model.
    /// </summary>
    public bool TryResolve( string handle, out GageModelResolution resolution ) => _byHandle.TryGetValue( handle, out resolution );
}
