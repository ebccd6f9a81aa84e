/*
 * Lifecycle of a proxy; Sent with a retry time set marks an invite awaiting delivery.
 */
namespace PelmeTro.Shared.Enums;

public enum ProxyStatus
{
    Sent,
    Confirmed,
    Blocked,
    Rejected,
    ReverseRejected,
    Failed
}
