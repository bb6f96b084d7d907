namespace Selravo.Starter.Application.Processes;

/// <summary>
/// The stack a supervised service belongs to, rebuilt on every reconcile pass.
/// </summary>
public sealed class ProcessStackNode
{
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
