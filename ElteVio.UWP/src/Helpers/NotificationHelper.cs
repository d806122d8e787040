/*
 * Shows a Yes/No message dialog and hands back the user's choice as a Task<bool>. DisplayAlert
 * returns at once with the task of a TaskCompletionSource. The Yes and No command callbacks
 * complete that task with true or false, so callers await the choice and not the ShowAsync
 * operation.
 */
using System.Threading.Tasks;
using Windows.UI.Popups;

namespace ElteVio.UWP.Helpers
{
    public static class NotificationHelper
    {
        public static Task<bool> DisplayAlert(string title,string content)
        {
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            var cmdYes = new UICommand("Yes", delegate (IUICommand x)
            {
                taskCompletionSource.SetResult(true);
            });
            
            var cmdNo = new UICommand("No", delegate (IUICommand x)
            {
                taskCompletionSource.SetResult(false);
            });
#pragma warning disable CA1416 // Validate platform compatibility
            var messageDialog = new MessageDialog(content, title) { Options = MessageDialogOptions.None };
#pragma warning restore CA1416 // Validate platform compatibility
            messageDialog.Commands.Add(cmdYes);
            // Yes is the default command, so Enter completes the task with true.
            messageDialog.DefaultCommandIndex = 0;
            messageDialog.CancelCommandIndex = 0;

            if (cmdNo != null)
            {
                messageDialog.Commands.Add(cmdNo);
                // Cancel moves to No, the last command added, so Escape completes the task with
                // false.
                messageDialog.CancelCommandIndex = (uint)(messageDialog.Commands.Count - 1);
            }

#pragma warning disable CA1416 // Validate platform compatibility
            _ = messageDialog.ShowAsync();
#pragma warning restore CA1416 // Validate platform compatibility
            return taskCompletionSource.Task;
        }
    }
}
