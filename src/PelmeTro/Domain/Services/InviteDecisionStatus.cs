/*
 * Possible results of deciding an invite: a failed lookup, unimplemented, or decided.
 */
namespace PelmeTro.Domain.Services;

public enum InviteDecisionStatus
{
    ProxyNotFound,
    NoIncomingRequest,
    SenderNotFound,
    ReceiverNotFound,
    Unimplemented,
    Decided
}
