using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using MessagePack;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Typed body for the conflict reported when deleting a source that one or
/// more visuals still reference. Lists the ids of the referencing visuals.
/// </summary>
[WireContract]
public sealed record DeleteSourceConflict(string Message, IReadOnlyList<string> ReferencingVisualIds);
