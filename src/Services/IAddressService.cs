/*
 * Declares address operations: sync checks, state reset, camera snapshots and barrier opening.
 */
using RalriVel.Models;

namespace RalriVel.Services;

public interface IAddressService
{
    AddressQueryState CheckSync(bool forceQuery = false);
    void ClearState();
    Snapshot GetSnapshot(Camera camera);
    Task<(WebResult, string)> OpenBarrierAsync(int id);
}
