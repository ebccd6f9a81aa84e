/*
 * Maps a ProxyAgent to its response DTO. The cached cybercard goes through IAgentMapper, so it
 * converts exactly as agent cybercards do, and the relations are copied item by item.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;


namespace PelmeTro.API.Mappers;

public class ProxyMapper : IProxyMapper
{
    private readonly IAgentMapper _agentMapper;

    public ProxyMapper(IAgentMapper agentMapper)
    {
        _agentMapper = agentMapper;
    }

    /// <summary>
    /// OutgoingRelations and IncomingRelations are enumerated with no null fallback, so both must
    /// be non-null; a null CybercardCache stays null.
    /// </summary>
    public ProxyResponseDto ToResponseDto(ProxyAgent proxy)
    {
        if (proxy == null)
        {
            throw new ArgumentNullException(nameof(proxy));
        }

        return new ProxyResponseDto
        {
            Id = proxy.Id,
            AgentUrl = proxy.AgentUrl,
            Status = proxy.Status,
            CreatedAt = proxy.CreatedAt,
            ConfirmedAt = proxy.ConfirmedAt,
            CybercardCache = proxy.CybercardCache != null
                ? _agentMapper.ToCybercardDto(proxy.CybercardCache)
                : null,
            OutgoingRelations = proxy.OutgoingRelations.Select(ToRelationItemDto).ToList(),
            IncomingRelations = proxy.IncomingRelations.Select(ToRelationItemDto).ToList(),
            WasDelayed = proxy.WasDelayed
        };
    }

    /// <summary>
    /// A flat copy of each relation.
    /// </summary>
    private static RelationItemDto ToRelationItemDto(RelationTypeItem r) => new()
    {
        Id = r.Id,
        Type = r.Type,
        Status = r.Status,
        StartDate = r.StartDate,
        EndDate = r.EndDate,
        IsPublic = r.IsPublic,
        IsIncoming = r.IsIncoming,
        RemoteRelationId = r.RemoteRelationId
    };
}
