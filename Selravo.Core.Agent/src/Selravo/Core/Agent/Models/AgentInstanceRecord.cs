/*
 * Mutable record of one agent instance, tying it to an agent id and a thread id; strings default
 * to empty rather than null, and only ParentInstanceId and ClosedAt are nullable.
 */
using System;

namespace Selravo.Core.Agent.Models;

public class AgentInstanceRecord
{
    public string InstanceId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string ThreadId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ParentInstanceId { get; set; }
    public DateTime? ClosedAt { get; set; }
}
