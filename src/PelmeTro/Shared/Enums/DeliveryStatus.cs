namespace PelmeTro.Shared.Enums;

/// <summary>Delivery state of an outgoing mailbox message.</summary>
public enum DeliveryStatus
{
    Pending,
    Sent,
    Failed
}
