using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace RalriVel
{
    /// <summary>
    /// Extensions for commands such as <see cref="IRelayCommand"/> and or <see cref="IAsyncRelayCommand"/>.
    /// </summary>
    public static class ICommandExtensions
    {
        /// <summary>
        /// Execute NotifyCanExecuteChanged if ICommand implements the IRelayCommand interface
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        /// <param name="command">The command to check has implemented the IRelayCommand interface, if it is, fire NotifyCanExecuteChanged</param>
        public static void AttemptNotifyCanExecuteChanged<TCommand>(this TCommand command) where TCommand : ICommand
        {
            // Commands that are not IRelayCommand are silently skipped, so this is safe to call on
            // any ICommand.
            if (command is IRelayCommand relayCommand && relayCommand is not null) relayCommand.NotifyCanExecuteChanged();
        }
    }
}
