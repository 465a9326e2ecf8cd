/*
 * Messenger message that carries a ClaimRunState, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages;

public class ClaimCancelCompleted : ValueChangedMessage<ClaimRunState>
{
	public ClaimCancelCompleted(ClaimRunState state) : base(state)
	{
	}
}
