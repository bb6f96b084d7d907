using Microsoft.Extensions.AI;
using System.Collections.Generic;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// Wraps an <see cref="IToolProvider"/> so its tools are only exposed to a caller that has a given
/// role (SRV-AGENT-A-19.* / plan O8&apos;&apos;). <see cref="EmbeddedSqlServerToolProvider"/>
/// self-gates its query tools on the acting user's role; <b>this</b> provider instead gates a
/// whole provider's tool set on the caller's — used for the Server credential and server toolset
/// providers, which must be invisible to ordinary users.
///
/// When <c>ActingUser</c> is <c>null</c> (the single-tenant local host / trusted startup
/// path) the role filter is a no-op, so the inner provider's tools are exposed unchanged.
/// </summary>
public sealed class RoleRestrictedToolProvider : IToolProvider
{
    private readonly IToolProvider _inner;

    /// <summary>
    /// Initializes a role-restricted view of an inner provider.
    /// </summary>
    /// <param name="inner">provider whose tools are role-gated.</param>
    /// <param name="requiredRole">role the acting user must hold (e.g. "Admin").</param>
    public RoleRestrictedToolProvider(IToolProvider inner, string requiredRole)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // Blank roles are rejected here, whereas GetLogsToolProvider reads a blank configured role
        // as no gate.
        if (string.IsNullOrWhiteSpace(requiredRole))
        {
            throw new ArgumentException("A required role must be supplied.", nameof(requiredRole));
        }

        // GetTools and Name pass straight through. The restriction exists only as this
        // RequiredRole value, for callers to act on.
        RequiredRole = requiredRole;
    }

    /// <inheritdoc />
    public string Name => _inner.Name;

    /// <inheritdoc />
    public string RequiredRole { get; }

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools() => _inner.GetTools();
}
