namespace Selravo.Atlas.Shared.Ingestion;

using MessagePack;
using MessagePack.Resolvers;
using Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Shared MessagePack options for connector endpoints.
/// </summary>
public static class ConnectorMessagePackOptions
{
    /// <summary>
    /// Resolver order matters: NativeGuidResolver comes first so Guids use its native format before
    /// StandardResolver handles the rest.
    /// </summary>
    public static readonly IFormatterResolver Resolver = CompositeResolver.Create(
        NativeGuidResolver.Instance,
        StandardResolver.Instance);

    /// <summary>
    /// Both ends must use these options, since LZ4 block-array compressed payloads do not read back
    /// under plain options.
    /// </summary>
    public static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard
            .WithResolver(Resolver)
            .WithCompression(MessagePackCompression.Lz4BlockArray);
}

/// <summary>Connector side: read a window described by a pushdown DTO.</summary>
[MessagePackObject]
public sealed record ConnectorRangeRequest(
    [property: Key(0)] string BindingPath,
    [property: Key(1)] PushdownRequest Pushdown);

/// <summary>Compound row set: row count plus column-major typed columns.</summary>
[MessagePackObject]
public sealed record CompoundRowSet(
    [property: Key(0)] int RowCount,
    [property: Key(1)] Column[] Columns);

/// <summary>Connector side: response with column-major batch + residual.</summary>
[MessagePackObject]
public sealed record ConnectorRangeResponse(
    [property: Key(0)] CompoundRowSet Rows,
    [property: Key(1)] PushdownResidual Residual);
