/*
 * Messenger message that carries a single string, passed as id, in Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RalriVel.Messages;

public class FCMMessageClick : ValueChangedMessage<string>
{
	public FCMMessageClick(string id) : base(id)
	{
	}
}
