using RalriVel.Models;

namespace RalriVel.Services;

/// <summary>
/// Immutable snapshot of a notification query. A new record replaces the old one on each state
/// change.
/// </summary>
public record NotificationQueryState(
    WebResult State, 
    DateTime Queried, 
    DateTime Responsed,
    string? Message,
    IReadOnlyList<FCMLog> SortedList, // не обновляется из нет-потоков, только в области блокировки
    IReadOnlyDictionary<int, FCMLog> ByIdDict); // не обновляется из нет-потоков, только в области блокировки

/// <summary>
/// DateTime.MinValue means no query or response has happened yet.
/// </summary>
public class NotificationServiceState
{
    public DateTime LastQueried { get; set; } = DateTime.MinValue;

    public DateTime LastResponsed { get; set; } = DateTime.MinValue;
}
