using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Domain.Errors;

/// <summary>
/// Errors of the supervised child processes.
/// </summary>
public static class ProcessErrors
{
    public static Error ProcessStartFailed(string id) =>
        new("Process.StartFailed", $"Service '{id}' did not start.", ErrorType.InternalError);
}
