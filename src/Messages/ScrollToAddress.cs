/*
 * Messenger message that carries an integer position, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RalriVel.Messages;

public class ScrollToAddress : ValueChangedMessage<int>
{
	public ScrollToAddress(int pos) : base(pos)
	{
	}
}
