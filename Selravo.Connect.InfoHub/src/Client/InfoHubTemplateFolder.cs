namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// A template folder.
/// </summary>
public sealed record InfoHubTemplateFolder(int Id, string Name);

/// <summary>
/// A measure scheme.
/// </summary>
public sealed record InfoHubTemplateMeasure(int Id, string Name);

/// <summary>
/// A metric scheme.
/// </summary>
public sealed record InfoHubTemplateMetric(int Id, string Name);

/// <summary>
/// A time scheme.
/// </summary>
public sealed record InfoHubTimeScheme(int Id, string Name);
