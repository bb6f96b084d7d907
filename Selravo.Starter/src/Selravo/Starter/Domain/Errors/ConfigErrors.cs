/*
 * Factory methods for the Result errors of services.config and its stacks and service instances.
 * Each returns a new Error with a dotted code, a message naming the offending id or name, and an
 * ErrorType separating not-found, conflict, validation and internal failures.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Domain.Errors;

/// <summary>
/// Errors of services.config and its stacks and service instances.
/// </summary>
public static class ConfigErrors
{
    public static Error InstanceNotFound(string id) =>
        new("Config.InstanceNotFound", $"No service with id '{id}' exists.", ErrorType.NotFound);

    /// <summary>
    /// Its code is Config.StackNotFound, without the ById of the method name.
    /// </summary>
    public static Error StackNotFoundById(string id) =>
        new("Config.StackNotFound", $"No stack with id '{id}' exists.", ErrorType.NotFound);

    public static Error UnknownType(string type) =>
        new("Config.UnknownType", $"'{type}' is not a registered service type.", ErrorType.NotFound);

    public static Error NameAlreadyExists(string name) =>
        new("Config.NameAlreadyExists", $"A service named '{name}' already exists in this stack.", ErrorType.Conflict);

    public static Error StackAlreadyExists(string name) =>
        new("Config.StackAlreadyExists", $"A stack named '{name}' already exists.", ErrorType.Conflict);

    public static Error StackHasServices(string id) =>
        new("Config.StackHasServices", $"Stack '{id}' still has services; remove them first.", ErrorType.Conflict);

    /// <summary>
    /// Takes a nullable name; a null one interpolates as empty quotes ''.
    /// </summary>
    public static Error InvalidStackName(string? name) =>
        new("Config.InvalidStackName", $"'{name}' is not a valid stack name.", ErrorType.Validation);

    public static Error MissingName() =>
        new("Config.MissingName", "A service name ('rename') is required.", ErrorType.Validation);

    public static Error MissingValues() =>
        new("Config.MissingValues", "The service values ('values') are required.", ErrorType.Validation);

    /// <summary>
    /// Passes the message through unchanged; SaveServiceCommand sends joined module validation
    /// errors or a JsonException message here.
    /// </summary>
    public static Error ConfigValuesValidationFailed(string message) =>
        new("Config.ValuesValidationFailed", message, ErrorType.Validation);

    public static Error ServiceNotStopped(string name) =>
        new("Config.ServiceNotStopped", $"Service '{name}' must be deactivated and stopped before it is deleted.", ErrorType.Conflict);

    /// <summary>
    /// This and the next three cover a missing, empty, unparsable or misshapen document; the
    /// structure message names version, stacks and services as required.
    /// </summary>
    public static Error ConfigNotFound() =>
        new("Config.NotFound", "services.config does not exist yet.", ErrorType.NotFound);

    public static Error ConfigEmpty() =>
        new("Config.Empty", "The configuration is empty.", ErrorType.Validation);

    public static Error ConfigInvalidJson(string message) =>
        new("Config.InvalidJson", $"The configuration is not valid JSON: {message}", ErrorType.Validation);

    public static Error ConfigInvalidStructure() =>
        new("Config.InvalidStructure", "The configuration needs a 'version' and the objects 'stacks' and 'services'.", ErrorType.Validation);

    /// <summary>
    /// The only InternalError here, and it carries no detail of the cause.
    /// </summary>
    public static Error ConfigSaveFailed() =>
        new("Config.SaveFailed", "The configuration could not be saved.", ErrorType.InternalError);

    public static Error UnknownDependency(string id, string parentId) =>
        new("Config.UnknownDependency", $"Service '{id}' depends on '{parentId}', which does not exist.", ErrorType.Validation);

    /// <summary>
    /// path is inserted as given, so the caller decides how the cycle is spelt out.
    /// </summary>
    public static Error DependencyCycle(string path) =>
        new("Config.DependencyCycle", $"Service dependencies form a cycle: {path}.", ErrorType.Validation);
}
