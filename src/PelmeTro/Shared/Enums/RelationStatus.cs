/*
 * State of a relation: requested, or in effect.
 */
namespace PelmeTro.Shared.Enums;

public enum RelationStatus
{
    Requested,
    Active
}
