/*
 * Messenger message that carries an AddressQueryState, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages;

public class AddressSyncCompleted : ValueChangedMessage<AddressQueryState>
{
	public AddressSyncCompleted(AddressQueryState state) : base(state)
	{
	}
}
