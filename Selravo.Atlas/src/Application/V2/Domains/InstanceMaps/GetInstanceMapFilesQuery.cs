using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Lists the file names under one domain's instance-map root. Bare shape:
/// <c>Result&lt;IEnumerable&lt;string&gt;&gt;</c>.
/// </summary>
/// <param name="Domain">The domain (or folder path) that owns the instance maps.</param>
/// <param name="Branch">The Atlas branch to read.</param>
public record GetInstanceMapFilesQuery(string Domain, string Branch)
    : IQuery<IEnumerable<string>>;
