/*
 * Plugs the OPC UA collector into the host: Create builds a Plugin from the context's logger,
 * bound settings, data and certificate paths, health and connection, and TestAsync hands binding
 * and a connection probe to PluginProbe.BindAndRunAsync. The probe times one attempt and reuses
 * Plugin's helpers for application configuration, security resolution and the endpoint before
 * opening a single session. It reports Passed or Failed, and each failure names the step and,
 * where it can, the setting at fault. Session-creation failures are sorted by OPC UA status code,
 * and client-certificate trouble travels as diagnostics on whichever result follows.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.OPCUA;

public sealed class Module : ICollectorPluginModule, ITestablePlugin<ICollectorPluginContext>
{
  /// <summary>
  /// Upper bound for waiting on the probe session's close acknowledgement, so a
  /// server that never responds cannot stall Settings > Test Connection.
  /// </summary>
  private static readonly TimeSpan CloseBudget = TimeSpan.FromSeconds(5);

  public string TypeName => "OPCUA";

  public ICollectorPlugin Create(ICollectorPluginContext context) =>
    new Plugin(context.LoggerFactory.CreateLogger<Plugin>(), Bind(context), context.DataPath, context.CertificatesPath, context.Health, context.Connection);

  /// <summary>
  /// Binding is passed as a delegate so that it runs inside PluginProbe.BindAndRunAsync, which then
  /// hands the bound settings to ProbeAsync.
  /// </summary>
  public Task<PluginTestResult> TestAsync(ICollectorPluginContext context, CancellationToken cancellationToken) =>
    PluginProbe.BindAndRunAsync(() => Bind(context), (settings, ct) => ProbeAsync(context, settings, ct), cancellationToken);

  private static Settings Bind(ICollectorPluginContext context) =>
    PluginSettings.BindSettings<Settings>(context.Settings);

  /// <summary>
  /// Creates an OPC UA client, establishes a session against the configured
  /// endpoint using the configured security policy/mode and credentials, then
  /// disconnects. A session that was created is always closed again.
  /// </summary>
  private static async Task<PluginTestResult> ProbeAsync(ICollectorPluginContext context, Settings settings, CancellationToken cancellationToken)
  {
    var sw = Stopwatch.StartNew();
    // A whitespace-only URL counts as missing, and the probe returns before any OPC UA object is
    // built, pointing the error at the "Url" field.
    if (string.IsNullOrWhiteSpace(settings.Url))
    {
      sw.Stop();
      return PluginTestResult.Failed(
        "No server URL configured.",
        sw.Elapsed,
        "Endpoint reachable",
        "No server URL configured.",
        "Url");
    }

    var logger = context.LoggerFactory.CreateLogger<Module>();
    Dictionary<string, string>? diagnostics = null;
    ISession? session = null;
    try
    {
      var configuration = Plugin.CreateApplicationConfiguration(settings, context.CertificatesPath);
      var appInstance = new ApplicationInstance
      {
        ApplicationName = "Selravo Historian OPCUA plugin",
        ApplicationType = ApplicationType.Client,
        ApplicationConfiguration = configuration
      };
      // An invalid client certificate does not end the probe: it only adds a diagnostics entry, so
      // the server's own response still decides whether the test passes.
      if (!await appInstance.CheckApplicationInstanceCertificate(false, 2048).ConfigureAwait(false))
      {
        logger.LogWarning("OPCUA probe: the client application certificate is invalid.");
        diagnostics = new Dictionary<string, string>
        {
          ["applicationCertificate"] = "Invalid - the OPC UA stack rejected the client's own certificate."
        };
      }

      var policyUri = Plugin.ResolveSecurityPolicy(settings);
      // The mode is resolved from the already-resolved policy URI, so the policy has to be
      // resolved first.
      var mode = Plugin.ResolveSecurityMode(settings, policyUri);
      ConfiguredEndpoint endpoint;
      try
      {
        // Url is non-blank here because blank values returned earlier.
        endpoint = Plugin.CreateConfiguredEndpoint(appInstance, configuration, settings.Url!, policyUri, mode);
      }
      catch (Exception ex)
      {
        // Errors while building the endpoint are reported as an unreachable endpoint against the
        // "Url" field, and they keep any certificate diagnostics gathered so far.
        sw.Stop();
        return PluginTestResult.Failed(
          $"Could not reach {settings.Url}.",
          sw.Elapsed,
          new[] { new PluginTestError("Endpoint reachable", ex.Message, "Url") },
          diagnostics);
      }

      // Without a username the identity stays null and the session is requested without user
      // credentials.
      var identity = settings.Username != null
        ? new UserIdentity(settings.Username, settings.Password)
        : null;

      try
      {
        // When SessionTimeout is unset, the session timeout is 60000 ms.
        session = await TraceableSessionFactory.Instance.CreateAsync(
          configuration,
          endpoint,
          updateBeforeConnect: false,
          checkDomain: false,
          sessionName: appInstance.ApplicationName,
          sessionTimeout: settings.SessionTimeout ?? 60000,
          identity: identity,
          preferredLocales: null,
          ct: cancellationToken).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        // Session errors go through ClassifySessionFailure rather than the generic endpoint error;
        // for example, BadSecurityModeRejected marks the "SecurityMode" field.
        sw.Stop();
        return PluginTestResult.Failed(
          $"Could not establish a session with {settings.Url}.",
          sw.Elapsed,
          new[] { ClassifySessionFailure(ex) },
          diagnostics);
      }

      sw.Stop();
      // A session object that comes back without Connected set still fails the probe, and the
      // finally block still closes it.
      return session is { Connected: true }
        ? PluginTestResult.Passed($"Session established with {settings.Url}.", sw.Elapsed, diagnostics)
        : PluginTestResult.Failed(
          $"Could not establish a session with {settings.Url}.",
          sw.Elapsed,
          new[] { new PluginTestError("Session established", "The server did not return a connected session.") },
          diagnostics);
    }
    catch (Exception ex)
    {
      // This catch covers failures outside the inner try blocks, such as building the
      // configuration or checking the certificate, and reports them against "Url".
      sw.Stop();
      return PluginTestResult.Failed(
        $"Could not reach {settings.Url}.",
        sw.Elapsed,
        new[] { new PluginTestError("Endpoint reachable", ex.Message, "Url") },
        diagnostics);
    }
    finally
    {
      // The session stays null when creation threw or the probe returned before reaching it, so
      // there is then nothing to close.
      if (session != null)
      {
        try
        {
          // The same five-second budget sets both the close request's timeout and its cancellation
          // token, so a silent server holds up the close for at most about five seconds.
          using var closeCts = new CancellationTokenSource(CloseBudget);
          await session.CloseAsync((int)CloseBudget.TotalMilliseconds, closeOutstanding: true, closeCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          logger.LogWarning(ex, "OPCUA probe: closing the probe session failed: {Message}", ex.Message);
          // Session close is best-effort; the probe has already recorded its result.
        }
      }
    }
  }

  /// <summary>
  /// Maps an OPC UA session-creation failure onto the field its rejection most
  /// plausibly implicates, so the operator's cursor lands on the right control:
  /// BadSecurityChecksFailed and BadSecurityPolicyRejected -> Security policy,
  /// BadSecurityModeRejected -> Security mode, user and identity token
  /// rejections (e.g. BadUserAccessDenied, BadIdentityTokenRejected) -> the
  /// credentials, and everything else -> the session itself.
  /// </summary>
  private static PluginTestError ClassifySessionFailure(Exception ex) =>
    ex is ServiceResultException sre
      ? sre.StatusCode.Code switch
      {
        StatusCodes.BadSecurityChecksFailed or StatusCodes.BadSecurityPolicyRejected => new PluginTestError("Security policy", sre.Message, "SecurityPolicy"),
        StatusCodes.BadSecurityModeRejected => new PluginTestError("Security mode", sre.Message, "SecurityMode"),
        StatusCodes.BadUserAccessDenied or StatusCodes.BadIdentityTokenInvalid or StatusCodes.BadIdentityTokenRejected or StatusCodes.BadUserSignatureInvalid => new PluginTestError("Authentication", sre.Message),
        _ => new PluginTestError("Session established", ex.Message)
      }
      : new PluginTestError("Session established", ex.Message);
}
