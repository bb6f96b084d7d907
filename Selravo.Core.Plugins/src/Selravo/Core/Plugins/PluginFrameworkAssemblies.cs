using System;
using System.Collections.Generic;
using System.Linq;

namespace Selravo.Core.Plugins;

/// <summary>
/// Entries are bare assembly names with no ".dll" extension and no version.
/// </summary>
public static class PluginFrameworkAssemblies
{
    /// <summary>
    /// Names of the assemblies the host provides to plugins:
    /// filenames without the .dll extension.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Selravo.Core.Plugins.Abstractions",
        "Selravo.Core.Configuration.Abstractions",

        // The UI contract.
        "Selravo.Core.UI.Abstractions",

        // Logging, dependency injection and configuration.
        "Microsoft.Extensions.Logging",
        "Microsoft.Extensions.Logging.Abstractions",
        "Microsoft.Extensions.DependencyInjection",
        "Microsoft.Extensions.DependencyInjection.Abstractions",
        "Microsoft.Extensions.Configuration",
        "Microsoft.Extensions.Configuration.Abstractions",
        "Microsoft.Extensions.Configuration.Binder",
        "Microsoft.Extensions.Options",
        "Microsoft.Extensions.Primitives",
        "Microsoft.Extensions.Features",

        // MessagePack and the SignalR client.
        "MessagePack",
        "MessagePack.Annotations",
        "Microsoft.AspNetCore.SignalR.Client",
        "Microsoft.AspNetCore.SignalR.Client.Core",
        "Microsoft.AspNetCore.Http.Connections.Client",

        // What the SignalR client connection depends on.
        "Microsoft.AspNetCore.SignalR.Common",
        "Microsoft.AspNetCore.Connections.Abstractions",
        "Microsoft.AspNetCore.Http.Connections.Common",
        "Microsoft.AspNetCore.SignalR.Protocols.Json",
    ];

    /// <summary>
    /// The framework set, plus the contracts one host supplies.
    /// Duplicates are dropped, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> With(params string[] hostContracts)
    {
        // Framework names come first and keep their order; a host contract that matches one of
        // them in any letter case is dropped, and the first spelling is the one kept.
        return [.. All.Concat(hostContracts).Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
