/*
 * Mutable session holding its agent instance records, an optional title and owner, and creation
 * and last-activity timestamps.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Core.Agent.Models;

public class AgentSession
{
    public string SessionId { get; set; } = string.Empty;
    public string? Title { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public List<AgentInstanceRecord> Instances { get; set; } = [];

    /// <summary>Owning user, if any.</summary>
    public string? Owner { get; set; }

    /// <summary>
    /// Leaves SessionId empty and both timestamps at default(DateTime); the other constructor
    /// stamps both with UtcNow.
    /// </summary>
    public AgentSession() { }

    public AgentSession(string sessionId)
    {
        SessionId = sessionId;
        CreatedAt = DateTime.UtcNow;
        LastActivityAt = DateTime.UtcNow;
    }
}
