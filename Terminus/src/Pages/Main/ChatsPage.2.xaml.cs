using System.ComponentModel;
using Terminus.BLL.Services.ChatsServices;
using Terminus.Pages.Chats;
using Terminus.Services;
using Terminus.Settings.DeviceSettings;

namespace Terminus.Pages.Main;

[Helpers.StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
	// The shared page instance
	public static ChatsPage StaticInstance { get; private set; } = null!;

    // Constructor
    public ChatsPage()
	{
        // Initialize core components
        InitializeComponent();
	}

    // On start
    protected override async void OnAppearing()
    {
        // Run base method
        base.OnAppearing();

        // Check for notification action
        if (AppSettings.CheckNotificationAction == true)
        {
            // Await 500ms
            await Task.Delay(500);

            // Set the last viewed chat 
            CurrentChat = ChatsServices.GetChatById(AppSettings.MLCachedConversationId);

            // Update current chat page
            (Chat.StaticInstance as ChatsPage.ChatPage)?.MarkChatsAsDelivered();

            // Check if the message editor is visible
            if (MessageGrid.IsVisible == true && Windows.ScreenModel.IsVisible == true)
                // Update the last picked id
                AppSettings.LastPickedId = CurrentChat?.Id;

            // Override open action
            await Js.Run(WebView, "LoadMessageFromMagicLink()");

            // Disable check action
            AppSettings.CheckNotificationAction = false;
        }
    }

    // Private method that updates messages when the page changes
    private async void PageChanged(object sender, EventArgs e)
    {
        // Check most recent chat from BLL
        var chat = ChatsServices.GetChatById(AppSettings.MLCachedConversationId);

        // Check if the most recent chat their the current chat
        if (chat != null && chat != CurrentChat)
        {
            // Update current chat
            CurrentChat = chat;

            // Await 500ms
            await Task.Delay(500);

            // Update last picked id
            AppSettings.LastPickedId = CurrentChat.Id;

            // Override open action
            await Js.Run(WebView, "LoadMessageFromMagicLink()");
        }
    }

    // Nested page context
    private sealed partial class PageContext
    {
        // Constructor
        public PageContext()
        {
        }
    }
}
