using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.MQTT;

public sealed class Module : ICollectorPluginModule, ITestablePlugin<ICollectorPluginContext>
{
    public string TypeName => "MQTT";

    public ICollectorPlugin Create(ICollectorPluginContext context)
    {
        var settings = Bind(context);
        // Settings are bound once at creation, so later settings changes take effect only in a
        // newly created plugin.
        return new Plugin(context.LoggerFactory.CreateLogger<Plugin>(), settings, context.DataPath, context.Health, context.Connection, null);
    }

    public Task<PluginTestResult> TestAsync(ICollectorPluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(
            () => Bind(context),
            ProbeAsync,
            cancellationToken);

    private static Settings Bind(ICollectorPluginContext context)
        => PluginSettings.BindSettings<Settings>(context.Settings);

    // Ping the broker: connect with the configured options, and on success disconnect cleanly.
    // Outcomes are reported against named check steps so the diagnosis names what actually
    // failed - host, TLS, or authentication - instead of a bare "could not connect" that gives
    // an installer nothing to act on.
    [ExcludeFromCodeCoverage(Justification = "TestAsync exercises broker connectivity. Unit tests cover BindSettings and the PluginTestResult value object.")]
    private static async Task<PluginTestResult> ProbeAsync(Settings settings, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();

        // A blank or whitespace host fails here, before any client is created. Its field
        // points the installer at the Host field.
        if (string.IsNullOrWhiteSpace(settings.Host))
        {
            sw.Stop();
            return PluginTestResult.Failed(
                "No broker host configured.",
                sw.Elapsed,
                criterion: "Broker reachable",
                detail: "No broker host configured.",
                field: "Host");
        }

        // The probe client identifies itself distinctly from the running collector, so testing
        // the connection while the collector is live cannot steal the collector's session and
        // force its reconnect loop into hammering the broker.
        var probeClientId = $"selravo-collector-probe-{Guid.NewGuid():N}";

        // Each probe uses its own factory and client, so it shares no connection state with a
        // running Plugin.
        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();
        try
        {
            var options = Plugin.BuildConnectionOptions(settings, probeClientId);

            // A reachable broker that refuses the session returns a non-success result code
            // instead of throwing. Only transport-level failures and cancellation reach the catch
            // block.
            var result = await client.ConnectAsync(options, cancellationToken).ConfigureAwait(false);

            // The stopwatch stops before the finally block runs, so the reported time covers only
            // the connect and not the disconnect.
            sw.Stop();
            if (result.ResultCode == MqttClientConnectResultCode.Success)
            {
                return PluginTestResult.Passed(
                    $"Connected to {settings.Host}:{settings.Port.GetValueOrDefault(1883)}.",
                    sw.Elapsed);
            }

            // Authentication failures carry no field, because the fault lies in the
            // credentials or client identity rather than the Host field. Every other refusal is
            // pinned to Host.
            return IsAuthenticationResultCode(result.ResultCode)
                ? PluginTestResult.Failed(
                    $"Broker refused the connection to {settings.Host}:{settings.Port.GetValueOrDefault(1883)}.",
                    sw.Elapsed,
                    criterion: "Authentication",
                    detail: $"Broker rejected the connection: {result.ResultCode}.")
                : PluginTestResult.Failed(
                    $"Broker refused the connection to {settings.Host}:{settings.Port.GetValueOrDefault(1883)}.",
                    sw.Elapsed,
                    criterion: "Broker reachable",
                    detail: $"Broker refused the connection: {result.ResultCode}.",
                    field: "Host");
        }
        catch (Exception ex)
        {
            sw.Stop();

            // A TLS validation error surfaces as a connect exception, not a result code. Telling
            // it apart from an unreachable host is what lets an installer act on it instead of
            // being left with a bare "could not connect".
            var tlsFailure = settings.UseTls is true && TlsRejection.IsIn(ex);
            // UseTls is a nullable flag, and only an explicit true counts here. When it is unset
            // or false, every connect exception is reported as an unreachable host, even a
            // TLS-looking one.
            return tlsFailure
                ? PluginTestResult.Failed(
                    $"Could not reach {settings.Host}:{settings.Port.GetValueOrDefault(1883)}.",
                    sw.Elapsed,
                    criterion: "TLS handshake",
                    detail: ex.Message)
                : PluginTestResult.Failed(
                    $"Could not reach {settings.Host}:{settings.Port.GetValueOrDefault(1883)}.",
                    sw.Elapsed,
                    criterion: "Broker reachable",
                    detail: ex.Message,
                    field: "Host");
        }
        finally
        {
            // The finally block runs before the using declaration disposes the client, so a
            // successful connect is closed cleanly. Any failed or cancelled disconnect is
            // swallowed and cannot replace the result already chosen.
            if (client.IsConnected)
            {
                try { await client.DisconnectAsync(cancellationToken: cancellationToken).ConfigureAwait(false); }
                catch { /* best-effort: broker may already have closed */ }
            }
        }
    }

    // MQTTnet surfaces a refused username/password as one of these result codes rather than as
    // a ConnectAsync exception, so a caller has to look for them rather than catch them. The set
    // is pinned so an MQTTnet that grows a new result code does not silently change these calls.
    internal static bool IsAuthenticationResultCode(MqttClientConnectResultCode code) => code switch
    {
        MqttClientConnectResultCode.ClientIdentifierNotValid => true,
        MqttClientConnectResultCode.BadUserNameOrPassword => true,
        MqttClientConnectResultCode.NotAuthorized => true,
        MqttClientConnectResultCode.Banned => true,
        MqttClientConnectResultCode.BadAuthenticationMethod => true,
        _ => false,
    };
}
