/*
 * Declares handling navigation from FCM actions in closed and background states, and navigation to
 * a chat.
 */
namespace Terminus.BLL.Interfaces;

public interface INotificationService
{
    Task CheckFCMNavigationClosed(string action);

    Task CheckFCMNavigationBackground(string action);

    Task HandleNavigation(string chatId,string userName, string type);
}
