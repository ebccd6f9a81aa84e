using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>Sends direct messages and read receipts to another agent.</summary>
public interface IA2AMessageSender
{
    Task<bool> SendMessageAsync(string targetAgentUrl, AgentMessageDto message, CancellationToken ct = default);
    Task SendReadReceiptAsync(string targetAgentUrl, ReadReceiptDto receipt, CancellationToken ct = default);
}
