// Stand-in for the maker's plugin SDK (outside code): the host's dialog service as the plugin calls it.
namespace Plugin.Sdk.Wpf.Interfaces;

/// <summary>Shows dialogs to the cashier on behalf of the plugin.</summary>
public interface IDialogService
{
    /// <summary>Shows a notification with a title, a message and one closing button.</summary>
    /// <param name="title">Notification title.</param>
    /// <param name="message">Notification text.</param>
    /// <param name="button">Caption of the closing button.</param>
    void ShowNotification(string title, string message, string button = "OK");
}
