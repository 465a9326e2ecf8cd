/*
 * Messenger message that carries an AppState, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalriVel.Services;

namespace RalriVel.Messages;

public class SaveState : ValueChangedMessage<AppState>
{
	public SaveState(AppState state) : base(state)
	{
	}
}
