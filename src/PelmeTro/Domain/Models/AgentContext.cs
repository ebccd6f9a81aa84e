/*
 * Immutable agent context that also carries URL, name and DID.
 */
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Domain.Models;

public sealed record AgentContext(Guid AgentId, string AgentUrl, string Name, string Did, bool IsAuthenticated) : IAgentContext;
