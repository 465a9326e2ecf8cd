/*
 * Declares claim operations: sync checks, state reset, and creating or cancelling claims.
 */
using RalriVel.Models;

namespace RalriVel.Services;

public interface IClaimService
{
    ClaimQueryState CheckSync(bool forceQuery = false);
    void ClearState();
    void CreateClaim(int addressId, ClaimSubtype subtype, string pin, string comment = null);
    void CancelClaim(Claim claim);
}
