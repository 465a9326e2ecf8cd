/*
 * Messenger message that carries a ClaimRunState, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages;

public class ClaimNewCompleted : ValueChangedMessage<ClaimRunState>
{
	public ClaimNewCompleted(ClaimRunState state) : base(state)
	{
	}
}
