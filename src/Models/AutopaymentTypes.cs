/*
 * Lists autopayment modes: not used, main or reserve.
 */
namespace RalriVel.Models;

public enum AutopaymentTypes
{
    NotUsed = 0,

    Main = 1,

    Reserve = 2,
}
