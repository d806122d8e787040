/*
 * The result of an operation: whether it succeeded, and a message or the value it produced.
 */
namespace TelmeNo.Models
{
    public sealed class MessageModel
    {
        public MessageModel(bool isSuccessful, string messageValue)
        {
            IsSuccessful = isSuccessful;
            MessageValue = messageValue;
        }

        public bool IsSuccessful { get; }
        public string MessageValue { get; }
    }
}
