// Stand-in for a Canary Views gRPC server (CanaryViewsApiService), as the Canary connector (034,
// CanaryClient) calls it, over plain HTTP/2 on loopback. It answers from the data it is given:
//   GetWebServiceVersion            the data's version
//   GetClientConnectionId           a new session id (cci); Keepalive / Release keep or end it
//   Browse                          the child nodes of a node, from the tag names' dotted paths
//   BrowseTags                      the tag names under a node (with sub nodes when asked)
//   GetTagInfo                      Description, EngUnits and data type of each tag
//   GetRawData                      a tag's values inside [start, end], oldest first
//   SubscribeToLiveData             the values published to the tags after the stream opened
// A request carrying a session id the server does not hold (never issued, released, or dropped
// with ExpireSessions()) is answered with the status NO_LICENSE, as Canary answers it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Canary.Utility.ProtobufSharedTypes;
using Canary.Views.Grpc.Api;
using Canary.Views.Grpc.Common;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Selravo.Stubs.Connect;

public sealed record CanaryTagData(string Name, string Description = "", string Units = "", string DataType = "");

public sealed record CanaryValueData(DateTime Timestamp, object? Value, uint Quality = 192);

public sealed class CanaryData
{
    public string Version { get; set; } = "";
    public List<CanaryTagData> Tags { get; set; } = new();
    public Dictionary<string, List<CanaryValueData>> Values { get; set; } = new(StringComparer.Ordinal);
}

public sealed class CanaryStandIn : IAsyncDisposable
{
    private readonly CanaryData _data;
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<int, byte> _sessions = new();
    private readonly ConcurrentDictionary<Guid, (HashSet<string> Tags, Channel<(string Tag, CanaryValueData Value)> Channel)> _live = new();
    private WebApplication? _app;
    private int _nextCci;
    private int _noLicenseAnswers;

    private CanaryStandIn(CanaryData data) => _data = data;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>Sessions minted so far.</summary>
    public int SessionsIssued => Volatile.Read(ref _nextCci);

    /// <summary>Requests answered NO_LICENSE so far.</summary>
    public int NoLicenseAnswers => Volatile.Read(ref _noLicenseAnswers);

    /// <summary>Live streams open now.</summary>
    public int OpenStreams => _live.Count;

    public static async Task<CanaryStandIn> StartAsync(CanaryData data, int port = 0)
    {
        var standIn = new CanaryStandIn(data);
        var builder = LoopbackHost.CreateBuilder(port, HttpProtocols.Http2);
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(standIn);
        var app = builder.Build();
        app.MapGrpcService<Service>();
        standIn._app = app;
        standIn.BaseAddress = await LoopbackHost.StartAsync(app).ConfigureAwait(false);
        return standIn;
    }

    /// <summary>Drops every session, as the historian does when it recycles its session pool.</summary>
    public void ExpireSessions() => _sessions.Clear();

    /// <summary>Records a value for a tag and sends it to the live streams on that tag.</summary>
    public void Publish(string tag, CanaryValueData value)
    {
        lock (_lock)
        {
            if (!_data.Values.TryGetValue(tag, out var list))
                _data.Values[tag] = list = new List<CanaryValueData>();
            list.Add(value);
        }
        foreach (var (_, stream) in _live)
        {
            if (stream.Tags.Contains(tag))
                stream.Channel.Writer.TryWrite((tag, value));
        }
    }

    private static ApiCallStatus Ok() => new() { StatusType = ApiCallStatusType.Success };

    private ApiCallStatus? Refused(int cci)
    {
        if (_sessions.ContainsKey(cci))
            return null;
        Interlocked.Increment(ref _noLicenseAnswers);
        return new ApiCallStatus { StatusType = ApiCallStatusType.NoLicense, StatusErrorMessage = $"Client connection id {cci} is not valid." };
    }

    private static GrpcTvq Tvq(CanaryValueData v)
    {
        var variant = v.Value switch
        {
            JsonElement { ValueKind: JsonValueKind.Number } e => new Variant { DoubleValue = e.GetDouble() },
            JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } e => new Variant { BoolValue = e.GetBoolean() },
            JsonElement { ValueKind: JsonValueKind.String } e => new Variant { StringValue = e.GetString() },
            double d => new Variant { DoubleValue = d },
            float f => new Variant { FloatValue = f },
            int i => new Variant { Int32Value = i },
            long l => new Variant { Int64Value = l },
            bool b => new Variant { BoolValue = b },
            string s => new Variant { StringValue = s },
            _ => null,
        };
        return new GrpcTvq
        {
            Timestamp = Timestamp.FromDateTime(DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc)),
            Value = variant,
            Quality = v.Quality,
        };
    }

    private static string FullName(string view, string tag) => view.Length == 0 ? tag : view + "." + tag;

    private sealed class Service(CanaryStandIn owner) : CanaryViewsApiService.CanaryViewsApiServiceBase
    {
        public override Task<Empty> Test(Empty request, ServerCallContext context) => Task.FromResult(new Empty());

        public override Task<GetWebServiceVersionResponse> GetWebServiceVersion(Empty request, ServerCallContext context) =>
            Task.FromResult(new GetWebServiceVersionResponse { Status = Ok(), Version = owner._data.Version });

        public override Task<GetClientConnectionIdResponse> GetClientConnectionId(GetClientConnectionIdRequest request, ServerCallContext context)
        {
            var cci = Interlocked.Increment(ref owner._nextCci);
            owner._sessions[cci] = 0;
            return Task.FromResult(new GetClientConnectionIdResponse { Status = Ok(), Cci = cci });
        }

        public override Task<KeepaliveClientConnectionIdResponse> KeepaliveClientConnectionId(KeepaliveClientConnectionIdRequest request, ServerCallContext context) =>
            Task.FromResult(new KeepaliveClientConnectionIdResponse { Status = owner.Refused(request.Cci) ?? Ok() });

        public override Task<ReleaseClientConnectionIdResponse> ReleaseClientConnectionId(ReleaseClientConnectionIdRequest request, ServerCallContext context)
        {
            owner._sessions.TryRemove(request.Cci, out _);
            return Task.FromResult(new ReleaseClientConnectionIdResponse { Status = Ok() });
        }

        public override Task<BrowseResponse> Browse(BrowseRequest request, ServerCallContext context)
        {
            var prefix = request.NodeIdPath.Length == 0 ? "" : request.NodeIdPath + ".";
            var node = new BrowseNode { ParentIdPath = request.NodeIdPath };
            var children = owner._data.Tags
                .Where(t => t.Name.StartsWith(prefix, StringComparison.Ordinal))
                .Select(t => t.Name[prefix.Length..].Split('.'))
                .Where(rest => rest.Length > 1)
                .GroupBy(rest => rest[0], StringComparer.Ordinal);
            foreach (var child in children)
            {
                node.Children.Add(new BrowseInfo
                {
                    IdPath = prefix + child.Key,
                    Text = child.Key,
                    NumChildren = child.Where(r => r.Length > 2).Select(r => r[1]).Distinct().Count(),
                    NumTags = child.Count(r => r.Length == 2),
                });
            }
            return Task.FromResult(new BrowseResponse { Status = Ok(), Node = node });
        }

        public override Task<BrowseTagsResponse> BrowseTags(BrowseTagsRequest request, ServerCallContext context)
        {
            var prefix = request.NodeIdBrowse.Length == 0 ? "" : request.NodeIdBrowse + ".";
            var reply = new BrowseTagsResponse { Status = Ok() };
            reply.TagNames.AddRange(owner._data.Tags
                .Where(t => t.Name.StartsWith(prefix, StringComparison.Ordinal)
                            && (request.IncludeSubNodes || !t.Name[prefix.Length..].Contains('.')))
                .Select(t => t.Name));
            return Task.FromResult(reply);
        }

        public override Task<GetTagInfoResponse> GetTagInfo(GetTagInfoRequest request, ServerCallContext context)
        {
            var reply = new GetTagInfoResponse { Status = Ok() };
            foreach (var name in request.TagNames)
            {
                var tag = owner._data.Tags.FirstOrDefault(t => t.Name == FullName(request.View, name));
                if (tag is null)
                    continue;
                var info = new TagInfo { TagItemId = name };
                info.TagProperties.Add(new TagProp { PropName = "Description", PropValue = tag.Description, DataType = tag.DataType });
                info.TagProperties.Add(new TagProp { PropName = "EngUnits", PropValue = tag.Units });
                reply.TagInfos.Add(info);
            }
            return Task.FromResult(reply);
        }

        public override Task<GetRawDataResponse> GetRawData(GetRawDataRequest request, ServerCallContext context)
        {
            if (owner.Refused(request.Cci) is { } refused)
                return Task.FromResult(new GetRawDataResponse { Status = refused });
            var reply = new GetRawDataResponse { Status = Ok() };
            foreach (var raw in request.Requests)
            {
                var name = FullName(request.View, raw.TagName);
                var data = new RawTagData { TagName = raw.TagName, ClientData = raw.ClientData };
                if (owner._data.Tags.All(t => t.Name != name))
                {
                    data.ErrorCode = 1;
                    data.ErrorMessage = $"Tag '{name}' not found.";
                }
                List<CanaryValueData> values;
                lock (owner._lock)
                    values = owner._data.Values.TryGetValue(name, out var list) ? list.ToList() : new List<CanaryValueData>();
                var start = raw.StartTime.ToDateTime();
                var end = raw.EndTime.ToDateTime();
                data.Tvqs.AddRange(values
                    .Where(v => DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc) is var t && t >= start && t <= end)
                    .OrderBy(v => v.Timestamp)
                    .Select(Tvq));
                reply.RawData.Add(data);
            }
            return Task.FromResult(reply);
        }

        public override async Task SubscribeToLiveData(SubscribeToLiveDataRequest request, IServerStreamWriter<SubscribeToLiveDataResponse> responseStream, ServerCallContext context)
        {
            if (owner.Refused(request.Cci) is { } refused)
            {
                await responseStream.WriteAsync(new SubscribeToLiveDataResponse { Status = refused });
                return;
            }
            await context.WriteResponseHeadersAsync(new Metadata());
            var channel = Channel.CreateUnbounded<(string Tag, CanaryValueData Value)>();
            var key = Guid.NewGuid();
            owner._live[key] = (request.Tags.ToHashSet(StringComparer.Ordinal), channel);
            try
            {
                await foreach (var (tag, value) in channel.Reader.ReadAllAsync(context.CancellationToken))
                {
                    var reply = new SubscribeToLiveDataResponse { Status = Ok() };
                    var data = new TvqsAndAnnotations();
                    data.Tvqs.Add(Tvq(value));
                    reply.TagsAndData.Add(tag, data);
                    await responseStream.WriteAsync(reply, context.CancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                owner._live.TryRemove(key, out _);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var (_, stream) in _live)
            stream.Channel.Writer.TryComplete();
        // Idempotent: a test may stop the server early to see the connector fail.
        if (Interlocked.Exchange(ref _app, null) is { } app)
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }
}
