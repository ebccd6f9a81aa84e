/*
 * Maps agents, cybercards and endpoints to DTOs and writes update DTOs back onto existing
 * entities.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Mappers;

public interface IAgentMapper
{
    AgentResponseDto ToResponseDto(Agent agent);
    CybercardDto ToCybercardDto(Cybercard cybercard);
    EndpointDto ToEndpointDto(Endpoint endpoint);
    void UpdateAgentFromDto(Agent agent, UpdateAgentRequestDto dto);
    /// <summary>
    /// Builds it from a property dictionary with nullable values.
    /// </summary>
    HumanLayerDto ToHumanLayerDto(Dictionary<string, object?> properties);
    void ApplyHumanLayer(Cybercard cybercard, HumanLayerDto dto);
}
