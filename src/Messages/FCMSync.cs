/*
 * Messenger message that carries a token string, which recipients read from Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RalriVel.Messages;

public class FCMSync : ValueChangedMessage<string>
{
    public FCMSync(string token) : base(token)
    {
    }
}
