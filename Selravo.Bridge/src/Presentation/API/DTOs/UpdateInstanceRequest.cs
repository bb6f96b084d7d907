/*
 * Two request records for updating an instance: its connection settings, or its name, description,
 * JSON settings and type.
 */
using System.Text.Json.Nodes;
using Selravo.Core.API.HostSettings;

namespace Selravo.Bridge.Presentation.API.DTOs;

public sealed record UpdateInstanceRequest(
    SecretUpdate ConnectionString = default,
    string? CommandTimeout = null,
    string? Type = null);

/// <summary>
/// Name and Settings must be supplied; Description may be null and Type defaults to null.
/// </summary>
public sealed record UpdateInstanceRecordRequest(
    string Name,
    string? Description,
    JsonNode Settings,
    string? Type = null);
