/*
 * Prepares the configuration files from their templates, layers the configuration sources,
 * configures Serilog, registers Explorer's services, then builds the app and maps its endpoints
 * and hubs. Each file's path is resolved from the configuration loaded so far, and that file is
 * then added as a source, so later paths and settings see its values. When authentication is
 * configured, hubs, logs, activity and agent routes get authorization policies; otherwise the
 * hubs, log history and agent routes are mapped open.
 */
using FluentValidation;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Activity;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Tools;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Host.Plugins;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Metrics;
using Selravo.Explorer;
using Selravo.Explorer.App;
using Selravo.Explorer.Auth;
using Selravo.Explorer.Configuration;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Extensions;
using Selravo.Explorer.Hubs;
using Selravo.Explorer.Infrastructure.Agent;
using Selravo.Explorer.Migration;
using Selravo.Explorer.Plugins;
using Selravo.Explorer.Services;
using Selravo.Portal.Client;
using Serilog;

// Shared component name for path resolution, certificates, licensing, the Gage host and Pulse
// setup.
const string Component = "Explorer";

var builder = WebApplication.CreateBuilder(args);
var environmentName = builder.Environment.EnvironmentName;

// settings.config and Config/sources|folders|trends.config: composed from the embedded templates on
// a first start, topped up afterwards, then read as reloadable JSON sources below the environment
// and the command line. The sources, folders and trends documents migrate when their services load them.
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
// Settings and Config resolve before any template file is added, so only the builder's default
// sources can move them.
var configDirectory = SelravoPathResolver.Resolve(builder.Configuration["Config"], Component, "Config");
foreach (var template in ExplorerConfigTemplates.All)
{
    // Only the Settings template keeps its name under the settings directory; Path.GetFileName
    // drops any folder part from the others, placing them directly in the config directory.
    var path = template == ExplorerConfigTemplates.Settings
        ? Path.Combine(settingsDirectory, template)
        : Path.Combine(configDirectory, Path.GetFileName(template));
    // The extension-less file name (for example "sources") selects which top-up keys are excluded
    // for that document.
    var records = Path.GetFileNameWithoutExtension(template);
    // Settings is prepared with no exclusions or schema axis; only the Sources template also
    // passes a schema axis.
    var prepared = template == ExplorerConfigTemplates.Settings
        ? ExplorerConfigBootstrap.Prepare(path, ExplorerConfigTemplates.For(template, environmentName))
        : ExplorerConfigBootstrap.Prepare(path, ExplorerConfigTemplates.For(template, environmentName),
            topUpExclusions: ExplorerConfigBootstrap.NonDefaultAxesOf(records),
            schemaAxis: template == ExplorerConfigTemplates.Sources ? ExplorerConfigFiles.SourcesSchemaAxis : null);
    // A document that could not be written back is read from memory so this run still uses it,
    // without reload on change.
    if (prepared.UnpersistedJson is { } unpersisted)
        builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unpersisted)));
    else
        builder.Configuration.AddJsonFile(prepared.Path, optional: true, reloadOnChange: true);
}
// Added again after the files so environment variables and command-line arguments override file
// values, since later sources win.
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
// Resolved after every source is added, so file, environment and command-line values all apply.
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var logsPath = SelravoPathResolver.Resolve(configuration["Logs"], Component, "Logs");
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");

// Set before AddExplorerServices: it logs, blocks on the plug-in scan, and each source's logger
// factory is bound from Log.Logger.
Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(configuration)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.Sink(InMemoryPublishingSink.Instance)
    .CreateLogger();
builder.Services.AddSerilog();

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
builder.AddSelravoCertificateManagement(
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, Path.Combine(settingsDirectory, ExplorerConfigTemplates.Settings));
builder.AddExplorerAuth();

var services = builder.Services;

services.AddExplorerServices(configuration);
// Only these three assemblies are scanned, so handlers elsewhere are not registered.
services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(
    typeof(Program).Assembly, typeof(SelravoLogHub).Assembly, typeof(IActivityRecorder).Assembly));
// includeInternalTypes lets internal validators register, which the agent dispatcher and endpoints
// resolve as IValidator<TRequest>.
services.AddValidatorsFromAssembly(typeof(Program).Assembly, includeInternalTypes: true);
services.AddSignalR();
services.AddOutputCache();
services.AddSelravoActivity();
services.AddSelravoLogStreaming(keys => keys.Key(ExplorerLogProperties.SourceId).Key(ExplorerLogProperties.SourceName));

// The instance identity, licensing and metering under the "Explorer" component.
services.AddSingleton(sp => new ExplorerInstance(sp.GetRequiredService<ILogger<ExplorerInstance>>(), dataPath));
services.AddSelravoMetrics();
// The serial is read from the ExplorerInstance singleton through the provider when licensing asks
// for it.
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<ExplorerInstance>().Serial, ExplorerVersion.AssemblyBuild);
services.AddSingleton<IAppPluginCatalog, ExplorerAppPluginCatalog>();
services.AddHostedService<ExplorerDiagnostics>();

// The agent, its Explorer tools and UI map, and the Gage host that supplies its models.
var uiMap = new UiMapOptions();
ExplorerUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
// Agent data lives in an Agent folder under the resolved Data directory.
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, Component, "explorer.md");
services.AddSelravoAgentApi();
services.AddSelravoGetLogsTool(logsPath);
services.AddSingleton<IToolProvider, ExplorerToolProvider>();
services.AddSingleton<IToolProvider, ExplorerWriteToolProvider>();

services.AddExceptionHandler<BodyParseExceptionHandler>();
services.AddProblemDetails();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// The plug-in reload callback and in-use check resolve services through this holder.
app.Services.GetRequiredService<DeferredServiceProvider>().Bind(app.Services);

// Read once at startup; the authorization attached below does not follow later configuration
// changes.
var authEnabled = configuration.IsAuthEnabled();

// The exception handler goes first so it catches failures from later middleware; authentication
// must precede authorization.
app.UseExceptionHandler();
app.UseAuthentication();
app.UseAuthorization();
app.UseOutputCache();

ExplorerEndpoints.Map(app, configuration);
app.MapAuthEndpoints();
app.MapAppEndpoints(configuration);
app.MapSelravoPulseSetup(configuration, Component, Path.Combine(settingsDirectory, ExplorerConfigTemplates.Settings));

var appHub = app.MapHub<AppHub>("/app/subscribe");
var logHub = app.MapHub<SelravoLogHub>(ExplorerLogStream.HubRoute);
var logHistory = app.MapSelravoLogs(ExplorerLogStream.HistoryRoute).ExcludeFromDescription();
var activity = app.MapSelravoActivity().ExcludeFromDescription();
// Standard agent routes need UiAccess while authoring routes need the stricter
// UiAdministratorAccess.
if (authEnabled)
{
    appHub.RequireAuthorization("UiAccess");
    logHub.RequireAuthorization("UiAccess");
    logHistory.RequireAuthorization("UiAccess");
    activity.RequireAuthorization("UiAccess");
    app.MapSelravoAgentEndpoints(
        standard => standard.RequireAuthorization("UiAccess"),
        authoring => authoring.RequireAuthorization("UiAdministratorAccess"));
}
else
{
    appHub.AllowAnonymous();
    logHub.AllowAnonymous();
    logHistory.AllowAnonymous();
    app.MapSelravoAgentEndpoints();
}

await app.RunUntilStoppedAsync();

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
