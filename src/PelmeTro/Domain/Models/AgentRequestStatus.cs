/*
 * How a dispatched request ended: handled, or why it was refused.
 */
namespace PelmeTro.Domain.Models;

public enum AgentRequestStatus
{
    Handled,
    NotFound,
    Conflict,
    InvalidRequest
}
