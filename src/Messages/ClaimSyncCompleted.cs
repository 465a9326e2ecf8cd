/*
 * Messenger message that carries a ClaimQueryState in Value; this file uses a block-scoped
 * namespace.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages
{
	public class ClaimSyncCompleted : ValueChangedMessage<ClaimQueryState>
	{
	    public ClaimSyncCompleted(ClaimQueryState state) : base(state)
	    {
	    }
	}
}
