// Stand-in OPC UA stack, namespace Opc.Ua: the built-in data types (NodeId, ExpandedNodeId,
// QualifiedName, LocalizedText, DataValue, StatusCode, ExtensionObject), status codes, attribute
// ids, enumerations, service parameter collections and the type helpers that the Selravo OPC UA
// plug-ins call. Only those members; numeric ids and status codes are the specification's values.
using System.Globalization;

namespace Opc.Ua;

/// <summary>A node id: namespace index plus a numeric or string identifier ("ns=2;s=Plant.Temp", "i=85").</summary>
public sealed class NodeId : IEquatable<NodeId>
{
    internal NodeId(uint value, ushort namespaceIndex = 0) { Identifier = value; NamespaceIndex = namespaceIndex; }

    internal NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }

    internal ushort NamespaceIndex { get; }

    /// <summary>A <see cref="uint"/> or a <see cref="string"/>.</summary>
    internal object Identifier { get; }

    /// <summary>Parses "ns=N;i=123" or "ns=N;s=text" (the "ns=N;" part may be left out for namespace 0).</summary>
    public static NodeId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ushort ns = 0;
        string rest = text;
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            int semi = rest.IndexOf(';');
            if (semi < 0 || !ushort.TryParse(rest.AsSpan(3, semi - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, $"Invalid node id '{text}'.");
            rest = rest[(semi + 1)..];
        }
        if (rest.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(rest.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out uint n))
            return new NodeId(n, ns);
        if (rest.StartsWith("s=", StringComparison.Ordinal))
            return new NodeId(rest[2..], ns);
        throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, $"Invalid node id '{text}'.");
    }

    public override string ToString()
    {
        string id = Identifier is uint n ? "i=" + n.ToString(CultureInfo.InvariantCulture) : "s=" + Identifier;
        return NamespaceIndex == 0 ? id : $"ns={NamespaceIndex.ToString(CultureInfo.InvariantCulture)};{id}";
    }

    public bool Equals(NodeId? other) => other is not null && other.NamespaceIndex == NamespaceIndex && other.Identifier.Equals(Identifier);

    public override bool Equals(object? obj) => obj is NodeId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Identifier);

    public static explicit operator NodeId(ExpandedNodeId value) => value.NodeId;
}

/// <summary>A node id that may carry a namespace URI instead of an index; the stand-in server always answers with indexes.</summary>
public sealed class ExpandedNodeId
{
    public ExpandedNodeId(NodeId nodeId, string? namespaceUri = null) { NodeId = nodeId; NamespaceUri = namespaceUri; }

    internal NodeId NodeId { get; }

    internal string? NamespaceUri { get; }

    /// <summary>The local node id, or null when its namespace URI is not in <paramref name="namespaceTable"/>.</summary>
    public static NodeId? ToNodeId(ExpandedNodeId? nodeId, NamespaceTable namespaceTable)
    {
        if (nodeId is null) return null;
        if (nodeId.NamespaceUri is null) return nodeId.NodeId;
        int index = namespaceTable.GetIndex(nodeId.NamespaceUri);
        return index < 0 ? null : nodeId.NodeId.Identifier is uint n ? new NodeId(n, (ushort)index) : new NodeId((string)nodeId.NodeId.Identifier, (ushort)index);
    }

    public override string ToString() => NamespaceUri is null ? NodeId.ToString() : $"nsu={NamespaceUri};{NodeId}";
}

/// <summary>The server's namespace URIs, indexed as node ids refer to them.</summary>
public sealed class NamespaceTable
{
    private readonly List<string> _uris;

    internal NamespaceTable(IEnumerable<string> uris) => _uris = uris.ToList();

    internal int GetIndex(string uri) => _uris.IndexOf(uri);
}

public sealed class QualifiedName
{
    internal QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }

    public string Name { get; }

    internal ushort NamespaceIndex { get; }

    public override string ToString() => NamespaceIndex == 0 ? Name : $"{NamespaceIndex}:{Name}";
}

public sealed class LocalizedText
{
    internal LocalizedText(string text) => Text = text;

    public string Text { get; }

    public override string ToString() => Text;
}

/// <summary>An OPC UA status code; the top 16 bits name it, the severity is in the top two bits.</summary>
public readonly struct StatusCode : IEquatable<StatusCode>
{
    public StatusCode(uint code) => Code = code;

    public uint Code { get; }

    /// <summary>The code without its info bits.</summary>
    public uint CodeBits => Code & 0xFFFF0000u;

    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000u) == 0;

    public static bool IsUncertain(StatusCode code) => (code.Code & 0xC0000000u) == 0x40000000u;

    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000u) != 0;

    public static implicit operator StatusCode(uint code) => new(code);

    public static implicit operator uint(StatusCode code) => code.Code;

    public bool Equals(StatusCode other) => other.Code == Code;

    public override bool Equals(object? obj) => obj is StatusCode other && Equals(other);

    public override int GetHashCode() => Code.GetHashCode();

    public override string ToString() => StatusCodes.GetName(CodeBits) is { } name ? name : $"0x{Code:X8}";
}

/// <summary>The status codes the plug-ins and the stand-in server use (values from the specification).</summary>
public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint GoodLocalOverride = 0x00960000;
    public const uint Uncertain = 0x40000000;
    public const uint UncertainLastUsableValue = 0x40900000;
    public const uint UncertainSensorNotAccurate = 0x40930000;
    public const uint UncertainEngineeringUnitsExceeded = 0x40940000;
    public const uint UncertainSubNormal = 0x40950000;
    public const uint Bad = 0x80000000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadSecurityChecksFailed = 0x80130000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadIdentityTokenInvalid = 0x80200000;
    public const uint BadIdentityTokenRejected = 0x80210000;
    public const uint BadNoCommunication = 0x80310000;
    public const uint BadWaitingForInitialData = 0x80320000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadSecurityModeRejected = 0x80540000;
    public const uint BadSecurityPolicyRejected = 0x80550000;
    public const uint BadUserSignatureInvalid = 0x80570000;
    public const uint BadConfigurationError = 0x80890000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadDeviceFailure = 0x808B0000;
    public const uint BadSensorFailure = 0x808C0000;
    public const uint BadOutOfService = 0x808D0000;

    internal static string? GetName(uint code) => typeof(StatusCodes).GetFields()
        .FirstOrDefault(f => f.IsLiteral && (uint)f.GetRawConstantValue()! == code)?.Name;
}

/// <summary>A result of a service call: a status code and an optional inner result.</summary>
public class ServiceResult
{
    internal ServiceResult(StatusCode statusCode, string? additionalInfo = null, ServiceResult? innerResult = null)
    {
        StatusCode = statusCode;
        AdditionalInfo = additionalInfo;
        InnerResult = innerResult;
    }

    public StatusCode StatusCode { get; }

    public string? SymbolicId => StatusCodes.GetName(StatusCode.CodeBits);

    public string? AdditionalInfo { get; }

    public ServiceResult? InnerResult { get; }

    public static bool IsBad(ServiceResult? result) => result is not null && StatusCode.IsBad(result.StatusCode);

    public override string ToString() => StatusCode.ToString();
}

public class ServiceResultException : Exception
{
    public ServiceResultException(uint statusCode, string message) : base(message) => Result = new ServiceResult(statusCode, message);

    public StatusCode StatusCode => Result.StatusCode;

    public ServiceResult Result { get; }
}

/// <summary>Attribute ids.</summary>
public static class Attributes
{
    public const uint NodeClass = 2;
    public const uint BrowseName = 3;
    public const uint DisplayName = 4;
    public const uint Value = 13;
    public const uint DataType = 14;
}

[Flags]
public enum NodeClass
{
    Unspecified = 0,
    Object = 1,
    Variable = 2,
    DataType = 64,
}

public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }

public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

public enum MonitoringMode { Disabled = 0, Sampling = 1, Reporting = 2 }

public enum BuiltInType
{
    Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9,
    Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15, ExtensionObject = 22,
}

/// <summary>Security policy URIs.</summary>
public static class SecurityPolicies
{
    public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
    public const string Basic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
    public const string Basic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
    public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    public const string Aes128_Sha256_RsaOaep = "http://opcfoundation.org/UA/SecurityPolicy#Aes128_Sha256_RsaOaep";
    public const string Aes256_Sha256_RsaPss = "http://opcfoundation.org/UA/SecurityPolicy#Aes256_Sha256_RsaPss";
}

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new(85u);
}

public static class DataTypeIds
{
    public static readonly NodeId Structure = new(22u);
}

/// <summary>The data type hierarchy a session knows of.</summary>
public interface ITypeTable
{
    bool IsTypeOf(NodeId subTypeId, NodeId superTypeId);
}

public static class TypeInfo
{
    /// <summary>The built-in type a data type id stands for: its own id for the built-in types (1..15), ExtensionObject for structures.</summary>
    public static BuiltInType GetBuiltInType(NodeId dataTypeId, ITypeTable? typeTree)
    {
        if (dataTypeId.NamespaceIndex == 0 && dataTypeId.Identifier is uint n && n is >= 1 and <= 15)
            return (BuiltInType)n;
        return typeTree is not null && typeTree.IsTypeOf(dataTypeId, DataTypeIds.Structure) ? BuiltInType.ExtensionObject : BuiltInType.Null;
    }
}

/// <summary>Holds the structure types the client can decode.</summary>
public sealed class EncodeableFactory
{
    private readonly HashSet<Type> _types = new();

    public static EncodeableFactory GlobalFactory { get; } = new();

    public void AddEncodeableTypes(IEnumerable<Type> systemTypes)
    {
        lock (_types)
            _types.UnionWith(systemTypes);
    }
}

/// <summary>Holds a structure value; <see cref="Body"/> is the decoded instance.</summary>
public sealed class ExtensionObject
{
    public ExtensionObject(object? body) => Body = body;

    public object? Body { get; }

    public static object? ToEncodeable(ExtensionObject? extension) => extension?.Body;

    public override string ToString() => Body?.ToString() ?? string.Empty;
}

public sealed class DataValue
{
    public object? Value { get; set; }

    public StatusCode StatusCode { get; set; }

    public DateTime SourceTimestamp { get; set; } = DateTime.MinValue;

    public DateTime ServerTimestamp { get; set; } = DateTime.MinValue;

    public override string ToString() => $"{Value} [{StatusCode}] {SourceTimestamp:O}";
}

/// <summary>A data type node (kept in the plug-ins' caches only).</summary>
public sealed class DataTypeNode;

/// <summary>A structure definition (kept in the plug-ins' caches only).</summary>
public sealed class StructureDefinition;

public sealed class ReferenceDescription
{
    public ExpandedNodeId NodeId { get; set; } = null!;

    public QualifiedName? BrowseName { get; set; }

    public LocalizedText? DisplayName { get; set; }

    public NodeClass NodeClass { get; set; }
}

public sealed class ReadValueId
{
    public NodeId NodeId { get; set; } = null!;

    public uint AttributeId { get; set; }
}

public sealed class ReadValueIdCollection : List<ReadValueId>
{
    public ReadValueIdCollection() { }

    public ReadValueIdCollection(IEnumerable<ReadValueId> collection) : base(collection) { }
}

public sealed class ReferenceDescriptionCollection : List<ReferenceDescription>;

public sealed class DataValueCollection : List<DataValue>;

public sealed class DiagnosticInfo;

public sealed class DiagnosticInfoCollection : List<DiagnosticInfo>;

public sealed class RequestHeader;

public sealed class ResponseHeader;

/// <summary>Details of a raw history read: the values stored between the two times.</summary>
public sealed class ReadRawModifiedDetails
{
    public bool IsReadModified { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    /// <summary>0 = all values.</summary>
    public uint NumValuesPerNode { get; set; }

    public bool ReturnBounds { get; set; }
}

public sealed class HistoryReadValueId
{
    public NodeId NodeId { get; set; } = null!;

    public byte[]? ContinuationPoint { get; set; }
}

public sealed class HistoryReadValueIdCollection : List<HistoryReadValueId>;

public sealed class HistoryData
{
    public DataValueCollection DataValues { get; set; } = new();
}

public sealed class HistoryReadResult
{
    public StatusCode StatusCode { get; set; }

    public byte[]? ContinuationPoint { get; set; }

    /// <summary>A <see cref="HistoryData"/>.</summary>
    public ExtensionObject? HistoryData { get; set; }
}

public sealed class HistoryReadResultCollection : List<HistoryReadResult>;
