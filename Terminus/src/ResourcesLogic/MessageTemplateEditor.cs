/*
 * Picks the chat bubble template by comparing a message's RealSenderId with the current user id
 * held in the user settings singleton. Raw database messages, private or group, return the
 * matching template property as it is. Their view-model wrappers fall back to the other template
 * when one is unset. Any other item gets null.
 */
using Terminus.DAL.Models.Abstractions;

namespace Terminus.ResourcesLogic;

public class MessageTemplateEditor : DataTemplateSelector
{
    public DataTemplate CurrentUserTemplate { get; set; }
    public DataTemplate RecipientTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        var currentUserId = Settings.Settings.UserSettings.Instance.CURRENT_USER_ID;

        // Both raw message types are then cast to IMessage, so each must implement it or the cast
        // throws.
        if (item is DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage || item is DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage)
        {
            var msg = (IMessage)item;
            return msg.RealSenderId == currentUserId
                ? CurrentUserTemplate
                : RecipientTemplate;
        }
 
        if (item is DAL.Models.LocalModels.ViewModels.PrivateChat.MessageViewModel pmvm)
        {
            var msg = pmvm.Model;
            if (msg != null)
            {
                return msg.RealSenderId == currentUserId
                    ? (CurrentUserTemplate ?? RecipientTemplate)
                    : (RecipientTemplate ?? CurrentUserTemplate);
            }
            // A wrapper with no Model is shown as an incoming message.
            return RecipientTemplate ?? CurrentUserTemplate;
        }
 
        if (item is DAL.Models.LocalModels.ViewModels.GroupChat.GroupMessageViewModel gmvm)
        {
            var msg = gmvm.Model;
            if (msg != null)
            {
                return msg.RealSenderId == currentUserId
                    ? (CurrentUserTemplate ?? RecipientTemplate)
                    : (RecipientTemplate ?? CurrentUserTemplate);
            }
            return RecipientTemplate ?? CurrentUserTemplate;
        } 
        return null;
    } 
}
