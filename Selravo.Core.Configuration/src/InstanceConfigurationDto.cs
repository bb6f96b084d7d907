namespace Selravo.Core.Configuration;

/// <summary>The effective configuration of an instance as the instance page shows it.</summary>
public sealed class InstanceConfigurationDto
{
    /// <summary>Whether the Service Starter launched this instance and owns its settings.</summary>
    public bool StarterManaged { get; set; }

    public List<InstanceConfigurationRowDto> Rows { get; set; } = [];
}
