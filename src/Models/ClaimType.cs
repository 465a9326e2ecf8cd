/*
 * Lists claim types, stored as one byte: one-way, two-way or time.
 */
namespace RalriVel.Models;

public enum ClaimType : byte
{
    Oneway = 0,

    Twoway = 1,

    Time = 2
}
