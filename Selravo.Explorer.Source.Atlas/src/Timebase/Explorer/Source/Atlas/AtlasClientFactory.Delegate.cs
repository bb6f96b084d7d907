using Selravo.Atlas.Client;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Creates a <see cref="AtlasClient"/> scoped to one (branch, domain) container.
/// Caller owns the returned client lifetime (<see cref="AtlasClient.DisposeAsync"/>).
/// </summary>
public delegate AtlasClient AtlasClientFactory(string branch, string domain);

/// <summary>
/// A numeric Atlas <c>PracticalType</c> displays its decimal count; every other type ignores it.
/// </summary>
public enum AtlasMeasureKind { Numeric, State, Boolean, Text }
