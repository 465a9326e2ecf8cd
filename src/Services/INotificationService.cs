/*
 * Declares a notification check returning a query state, plus state reset.
 */
namespace RalriVel.Services;

public interface INotificationService
{
    NotificationQueryState CheckSync(bool forceQuery = false);
    void ClearState();
}
