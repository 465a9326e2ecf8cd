/*
 * Lists claim subtypes, stored as one byte; value 3 is unused.
 */
namespace RalriVel.Models;

public enum ClaimSubtype : byte
{
    Pin = 0,

    CarNumber = 1,

    AnyCar = 2,

    Person = 4,

    PinAndComment = 5,
}
