/*
 * Turns a stored mailbox message into its response DTO.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Mappers;

public interface IMessageMapper
{
    MessageResponseDto ToResponseDto(MailboxMessage message);
}
