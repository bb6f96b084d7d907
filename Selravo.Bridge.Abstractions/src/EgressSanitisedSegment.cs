namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One distinct segment rewrite the adapter's rules made during a preview, with
/// the first original value that produced it.
/// </summary>
/// <param name="Token">The owning placeholder token.</param>
/// <param name="Original">The resolved input, exactly as the target saw it.</param>
/// <param name="Result">The value after the target's <see cref="EgressSegmentRules"/>.</param>
public readonly record struct EgressSanitisedSegment(string Token, string Original, string Result);
