using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// The outcome of an authoring write to an agent: the saved manifest, the on-disk markdown, and
/// the instructions body. <see cref="Manifest"/> and <see cref="RawText"/> are required so a
/// successful write can never be missing either.
/// </summary>
public sealed record AgentWriteResult(AgentManifest Manifest, string RawText, string Instructions);
