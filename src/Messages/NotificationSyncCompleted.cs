/*
 * Messenger message that carries a NotificationQueryState, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages;

public class NotificationSyncCompleted : ValueChangedMessage<NotificationQueryState>
{
	public NotificationSyncCompleted(NotificationQueryState state) : base(state)
	{
	}
}
