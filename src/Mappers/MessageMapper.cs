/*
 * Copies a MailboxMessage field by field into a MessageResponseDto with no lookup or computation;
 * a null message throws ArgumentNullException.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;


namespace PelmeTro.API.Mappers;

public class MessageMapper : IMessageMapper
{
    public MessageResponseDto ToResponseDto(MailboxMessage message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // A field added to either type must be mapped here by hand, or it silently stays at its
        // default.
        return new MessageResponseDto
        {
            Id = message.Id,
            ProxyId = message.ProxyId,
            PartnerAgentUrl = message.PartnerAgentUrl,
            PartnerAgentName = message.PartnerAgentName,
            Direction = message.Direction,
            Type = message.Type,
            Content = message.Content,
            PayloadJson = message.PayloadJson,
            SentAt = message.SentAt,
            IsRead = message.IsRead,
            ReadAt = message.ReadAt,
            ConversationId = message.ConversationId,
            Signature = message.Signature
        };
    }
}
