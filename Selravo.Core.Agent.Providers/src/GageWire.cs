/*
 * Defines the two wire formats and parses a declared format name into one, ignoring surrounding
 * whitespace and letter case.
 */
using System;
using Anthropic;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Selravo.Core.Agent.Providers;

/// <summary>The Gage provider's two wire formats.</summary>
public enum GageWire
{
    Anthropic,
    OpenAi,
}

public static class GageWireParser
{
    public static bool TryParse(string? declared, out GageWire wire)
    {
        switch (declared?.Trim().ToLowerInvariant())
        {
            // Null, empty or whitespace-only input defaults to Anthropic and succeeds; for example
            // " OpenAI " trims and lowercases to "openai".
            case null or "" or "anthropic":
                wire = GageWire.Anthropic;
                return true;
            case "openai":
                wire = GageWire.OpenAi;
                return true;
            // Unrecognised names still set Anthropic as the out value but return false.
            default:
                wire = GageWire.Anthropic;
                return false;
        }
    }
}
