using System;

namespace Selravo.Bridge.Abstractions;

/// <summary>The kinds of catalog metadata a target requires.</summary>
[Flags]
public enum EgressMetadataNeeds
{
    /// <summary>
    /// Values are distinct powers of two so needs can be OR-combined; None (0) means no metadata is
    /// required.
    /// </summary>
    None = 0,
    InstanceDeclaration = 1,
    InstanceLabel = 2,
    InstanceProperties = 4,
    TypeLabel = 8,
    PropertyLabel = 16,
    EnumRosters = 32,
}
