using System;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Configuration;

/// <summary>
/// Classifies where a single configuration key's effective value came from by walking the assembled
/// root's providers and recognising the platform's provider types by name — never by concrete
/// provider classes. <c>CommandLineConfigurationProvider</c> and
/// <c>EnvironmentVariablesConfigurationProvider</c> derive from
/// <c>ConfigurationProvider</c>, so naming either would drag the full configuration source
/// package into every consumer; the provider type-name heuristic (<c>*ConfigurationProvider</c>) is
/// the only concrete-type signal that keeps this free of a new dependency.
/// </summary>
public static class ConfigurationOriginResolver
{
  /// <summary>
  /// Names compare exactly. Any other provider falls to File and is editable, including a memory
  /// provider outside a starter child and any custom provider.
  /// </summary>
  private const string CommandLineProvider = "CommandLineConfigurationProvider";
  private const string EnvironmentProvider = "EnvironmentVariablesConfigurationProvider";
  private const string MemoryProvider = "MemoryConfigurationProvider";

  /// <summary>
  /// Classifies <paramref name="key"/>'s effective value against <paramref name="root"/>'s providers.
  /// </summary>
  public static ConfigurationOrigin Resolve(IConfigurationRoot root, string key, bool starterChild)
  {
    ArgumentNullException.ThrowIfNull(root);
    ArgumentException.ThrowIfNullOrEmpty(key);
    // The LAST (highest) provider that yields the key is the one the assembled configuration's
    // effective value came from (later providers override earlier ones).
    for (var i = root.Providers.Count() - 1; i >= 0; i--)
    {
      var provider = root.Providers.ElementAt(i);
      // Presence decides the origin. A provider that carries the key counts even when its value is
      // null.
      if (provider.TryGet(key, out _))
        return new ConfigurationOrigin(Classify(provider.GetType().Name, starterChild), provider.GetType().Name);
    }
    // No provider carries the key, so the value is the default and stays editable.
    return new ConfigurationOrigin(ConfigurationOriginKind.Default, "none");
  }

  /// <summary>
  /// Sole <c>*ConfigurationProvider</c> switch. Starter-owned children are told apart by
  /// <paramref name="starterChild"/> rather than by provider type.
  /// </summary>
  private static ConfigurationOriginKind Classify(string providerName, bool starterChild)
    => providerName switch
    {
      CommandLineProvider => starterChild ? ConfigurationOriginKind.ServiceStarter : ConfigurationOriginKind.CommandLine,
      EnvironmentProvider => ConfigurationOriginKind.Environment,
      MemoryProvider when starterChild => ConfigurationOriginKind.ServiceStarter,
      _ => ConfigurationOriginKind.File,
    };
}
