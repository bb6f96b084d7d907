using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MessagePack;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// One node in the hierarchical view of data flowing through Selravo.
///
/// The graph is sources &gt; trends &gt; tags. Each node carries its
/// children, so a whole subtree travels as one value.
/// </summary>
[WireContract]
public record InformationNode(
    string Id,
    string DisplayName,
    string Type,
    string? Link,
    IReadOnlyList<InformationNode> Children);
