/*
 * Expectations every host gets: the Kestrel endpoint URLs need an http or https scheme,
 * DetailedErrors must be boolean, and misspelt Kestrel:Endpoints siblings are flagged.
 */
namespace Selravo.Core.Host;

public static class SelravoConfigurationSchema
{
    public static ConfigurationSchema Standard { get; } = new(
        new[]
        {
            new ConfigurationExpectation("Kestrel:Endpoints:Http:Url", ConfigurationValueKind.HttpUrl),
            new ConfigurationExpectation("Kestrel:Endpoints:Https:Url", ConfigurationValueKind.HttpUrl),
            new ConfigurationExpectation("DetailedErrors", ConfigurationValueKind.Boolean),
        },
        new[]
        {
            new ConfigurationSectionExpectation("Kestrel:Endpoints"),
        });
}
