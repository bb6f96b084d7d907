// Stand-in OPC UA stack, namespace Opc.Ua.Client.ComplexTypes: the complex type system, which
// gives the .NET types of the server's structure data types (the stand-in server's structure types
// are classes it emitted from its node file, one property per field).
namespace Opc.Ua.Client.ComplexTypes;

public sealed class ComplexTypeSystem
{
    private readonly ISession _session;
    private Type[] _types = [];

    public ComplexTypeSystem(ISession session) => _session = session;

    private StandInServer Server => (_session as Session)?.Server
        ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No session.");

    /// <summary>Loads every structure type the server defines.</summary>
    public Task<bool> Load(bool onlyEnumTypes = false, bool throwOnError = false, CancellationToken ct = default)
    {
        _types = onlyEnumTypes ? [] : Server.StructureTypes.ToArray();
        return Task.FromResult(true);
    }

    public Type[] GetDefinedTypes() => _types;

    /// <summary>The .NET type of one structure data type, or null when the server defines none under that id.</summary>
    public Task<Type?> LoadType(NodeId nodeId, bool subTypes = false, bool throwOnError = false, CancellationToken ct = default)
    {
        Type? type = Server.StructureType(nodeId);
        if (type is null && throwOnError)
            throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, $"No structure type {nodeId}.");
        return Task.FromResult(type);
    }
}
