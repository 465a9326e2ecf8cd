/*
 * Messenger message that carries a read-only string-to-string dictionary as Value, so receivers
 * cannot change the map through it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections.Generic;

namespace RalriVel.Messages;

public class FCMMessage : ValueChangedMessage<IReadOnlyDictionary<string, string>>
{
	public FCMMessage(IReadOnlyDictionary<string, string> data) : base(data)
	{
	}
}
