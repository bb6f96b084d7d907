/*
 * Adds startup configuration checks to a WebApplicationBuilder. ExpectConfiguration gathers caller
 * schemas in the builder's shared Properties dictionary. AddSelravoConfigurationValidation then
 * merges them under the standard schema and validates the configuration once. It writes every
 * error to standard error and registers the report, along with a hosted service that logs it
 * later. The schema is read when that call runs, so expectations added after it are never
 * validated.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Selravo.Core.Host;

public static class ConfigurationValidationExtensions
{
    private const string SchemaProperty = "Selravo.Core.Host.ConfigurationSchema";
    /// <summary>
    /// Marks validation as already wired, so repeated calls register the report and hosted service
    /// only once.
    /// </summary>
    private const string WiredProperty = "Selravo.Core.Host.ConfigurationValidationWired";

    public static WebApplicationBuilder ExpectConfiguration(this WebApplicationBuilder builder, ConfigurationSchema schema)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(schema);

        var properties = ((IHostApplicationBuilder)builder).Properties;
        // Earlier schemas come first in the merge, so an earlier expectation for a key wins over a
        // later one for the same key.
        properties[SchemaProperty] = Accumulated(properties).Merge(schema);

        return builder;
    }

    public static WebApplicationBuilder AddSelravoConfigurationValidation(this WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var properties = ((IHostApplicationBuilder)builder).Properties;
        if (properties.ContainsKey(WiredProperty))
        {
            return builder;
        }
        properties[WiredProperty] = true;

        // Standard leads the merge, so its entries for the Kestrel URLs and DetailedErrors win
        // over caller entries with the same key.
        var schema = SelravoConfigurationSchema.Standard.Merge(Accumulated(properties));
        var findings = new List<ConfigurationFinding>();
        // Notices from MigrationNotices.Drain become Error findings keyed by their path, placed
        // ahead of the validator's findings.
        findings.AddRange(Selravo.Core.Configuration.Migration.MigrationNotices.Drain()
            .Select(notice => new ConfigurationFinding(ConfigurationFindingSeverity.Error, notice.Path, notice.Message)));
        findings.AddRange(ConfigurationValidator.Validate(builder.Configuration, schema));
        var report = new ConfigurationValidationReport(findings);

        // Duplicated onto standard error because the standard logging provider
        // is not configured yet at the time this runs.
        foreach (var finding in report.Findings)
        {
            if (finding.Severity == ConfigurationFindingSeverity.Error)
            {
                Console.Error.WriteLine($"Configuration error: {finding.Message}");
            }
        }

        // A singleton report lets ConfigurationValidationLogService log the same findings once the
        // logging provider is running.
        builder.Services.AddSingleton(report);
        builder.Services.AddHostedService<ConfigurationValidationLogService>();

        return builder;
    }

    /// <summary>
    /// Falls back to the empty schema when nothing was stored or the stored value is not a schema.
    /// </summary>
    private static ConfigurationSchema Accumulated(IDictionary<object, object> properties)
    {
        return properties.TryGetValue(SchemaProperty, out var value) && value is ConfigurationSchema schema
            ? schema
            : ConfigurationSchema.Empty;
    }
}
