/*
 * Byte-backed claim states numbered in declaration order, from Cancelled 0 to Active 4.
 */
namespace RalriVel.ViewModels;

public enum ClaimState : byte
{
    Cancelled,
    OutOfTime,
    Archive,
    Waiting,
    Active,
}
