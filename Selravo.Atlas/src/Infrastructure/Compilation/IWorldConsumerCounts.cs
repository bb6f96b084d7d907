namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// On-screen consumer counts per branch+domain (model-foundation-plan §3).
/// </summary>
public interface IWorldConsumerCounts
{
    /// <summary>
    /// Per-scope consumer tally, keyed the same branch + domain way as the world cache.
    /// </summary>
    WorldConsumers For(string branch, string domain);
}
