/*
 * Declares video operations on a snapshot, each awaitable and cancellable through the passed
 * token.
 */
using RalriVel.Models;

namespace RalriVel.Services;

public interface IVideoService
{
    Task RefreshAsync(Snapshot snapshot, CancellationToken token);
    Task PlayAsync(Snapshot snapshot, CancellationToken token);
    Task PlaySingleAsync(Snapshot snapshot, CancellationToken token);
    Task PlaySingleByJpegMarkersAsync(Snapshot snapshot, CancellationToken token);
}
