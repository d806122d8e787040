/*
 * Holds a command's state and its current command type, and remembers the type that came before
 * it.
 */
namespace ElteVio.UWP.Models
{
    public sealed class CommandInfo
    {
        CommandType currentCommandType;
        public CommandType CurrentCommandType
        {
            get
            {
                return currentCommandType;
            }
            set
            {
                // The old value moves to PreviousCommandType first, so assigning the same value
                // twice makes both properties equal.
                PreviousCommandType = currentCommandType;
                currentCommandType = value;
            }
        }
        public CommandType PreviousCommandType { get; private set; }
        public CommandState CommandState { get; set; }
    }
}
