/*
 * Marks whether the local agent received or sent a mailbox message.
 */
namespace PelmeTro.Shared.DTOs;

public enum MessageDirection
{
    Incoming,
    Outgoing
}
