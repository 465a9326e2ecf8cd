/*
 * Holds claim sync times read by ClaimService, starting at DateTime.MinValue.
 */
namespace RalriVel.Services;

public class ClaimServiceState
{
    public DateTime LastQueried { get; set; } = DateTime.MinValue;

    public DateTime LastResponsed { get; set; } = DateTime.MinValue;
}
