using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Certificates;

/// <summary>
/// What happened when Selravo's custom root was installed into the OS's shared trust store.
/// </summary>
public enum OsTrustInstallOutcome
{
  /// <summary>System store write succeeded.</summary>
  Installed,
  /// <summary>The system store was left alone — on Linux the root is trusted in the current user's store.</summary>
  ProcessStoreOnly,
  /// <summary>Nothing was attempted.</summary>
  Skipped,
  /// <summary>The root is already present in the OS's shared trust store.</summary>
  AlreadyTrusted,
}

/// <summary>
/// Choice of whether to install the custom root into the OS trust store.
/// </summary>
public enum OsTrustInstallMode
{
  /// <summary>Attempt the OS install where the platform supports it.</summary>
  Auto,
  /// <summary>Always attempt the OS install.</summary>
  Always,
  /// <summary>Do not touch the OS store.</summary>
  Never,
}
