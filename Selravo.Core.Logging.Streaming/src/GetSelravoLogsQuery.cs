/*
 * Carries the requested entry count to the handler, which clamps it.
 */
using MediatR;

namespace Selravo.Core.Logging.Streaming;

public sealed record GetSelravoLogsQuery(int Count)
    : IRequest<IReadOnlyList<SelravoLogEntry>>;
