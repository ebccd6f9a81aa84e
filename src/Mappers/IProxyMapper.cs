/*
 * Turns a proxy agent entity into its response DTO.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Mappers;

public interface IProxyMapper
{
    ProxyResponseDto ToResponseDto(ProxyAgent proxy);
}
