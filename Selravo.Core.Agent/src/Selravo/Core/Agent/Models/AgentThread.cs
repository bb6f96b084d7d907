/*
 * Conversation thread keeping chat messages in insertion order; the first constructor starts fresh
 * with UTC timestamps, while the second restores saved timestamps and messages as given.
 */
using Microsoft.Extensions.AI;
using System;
using System.Collections.Generic;

namespace Selravo.Core.Agent.Models;

public class AgentThread
{
    public string ThreadId { get; }
    public DateTime CreatedAt { get; }
    public DateTime LastActivityAt { get; private set; }
    public List<ChatMessage> Messages { get; } = [];
    /// <summary>Owning user, if any.</summary>
    public string? Owner { get; set; }

    public AgentThread(string threadId)
    {
        ThreadId = threadId;
        CreatedAt = DateTime.UtcNow;
        LastActivityAt = DateTime.UtcNow;
    }

    public AgentThread(string threadId, DateTime createdAt, DateTime lastActivityAt, List<ChatMessage>? messages)
    {
        ThreadId = threadId;
        CreatedAt = createdAt;
        LastActivityAt = lastActivityAt;
        // A null list becomes an empty one, so Messages is never null.
        Messages = messages ?? [];
    }

    public void AddMessage(ChatMessage message)
    {
        // Only this path refreshes LastActivityAt; adding to Messages directly leaves it
        // unchanged.
        Messages.Add(message);
        LastActivityAt = DateTime.UtcNow;
    }
}
