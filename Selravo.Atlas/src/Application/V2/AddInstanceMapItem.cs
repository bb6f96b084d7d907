/*
 * Pairs a file name with its instance map add request.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

public record AddInstanceMapItem(string FileName, AddInstanceMapRequest InstanceMap);
