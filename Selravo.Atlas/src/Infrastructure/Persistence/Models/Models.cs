/*
 * Immutable positional records that carry the input for adding a function, adding an instance map
 * and updating an instance map, with value-based equality from the record type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Persistence.Models
{
    /// <summary>
    /// Every member except Anchor must be passed positionally; Anchor defaults to null.
    /// </summary>
    public record AddFunctionRequest(
        string Name,
        string Label,
        string Comment,
        string Library,
        IReadOnlyList<ParameterDefinition> Parameters,
        FunctionOutput Output,
        FunctionImplementation Implementation,
        FunctionAnchor? Anchor = null);

    /// <summary>
    /// Id, Name, Type and InstanceId are required, while every later parameter defaults to null
    /// when omitted.
    /// </summary>
    public record AddInstanceMapRequest(
        string Id,
        string Name,
        string Type,
        string InstanceId,
        string? Description = null,
        Dictionary<string, SourceDefinition>? Sources = null,
        List<MapEntry>? Map = null,
        Dictionary<string, List<PropertyStrategyEntry>>? Properties = null,
        string? Label = null,
        string? Source = null,
        string? Target = null);

    /// <summary>
    /// Every parameter defaults to null, so a caller can set only the members it names.
    /// </summary>
    public record UpdateInstanceMapApiRequest(
        string? Name = null,
        string? Description = null,
        string? Type = null,
        string? InstanceId = null,
        Dictionary<string, SourceDefinition>? Sources = null,
        List<MapEntry>? Map = null,
        Dictionary<string, List<PropertyStrategyEntry>>? Properties = null,
        List<string>? Clear = null,
        string? Label = null,
        string? Source = null,
        string? Target = null);
}
