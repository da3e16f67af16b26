/*
 * Selects the list item template for a private chat from its status and whether the current user
 * is its real initiator, giving twelve template slots as six statuses times two roles. The current
 * user id is read from the shared UserSettings instance on every selection.
 */
using Microsoft.Maui.Controls;

using Terminus.Settings.Settings;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

namespace Terminus.ResourcesLogic;

public class ChatTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Each template is assigned where the selector is declared; a slot left unset makes the
    /// matching chats get a null template.
    /// </summary>
    public DataTemplate PendingTemplate { get; set; }
    public DataTemplate PendingTemplateInitiator { get; set; }
    public DataTemplate AcceptedTemplate { get; set; }
    public DataTemplate AcceptedTemplateInitiator { get; set; }
    public DataTemplate ClosedTemplate { get; set; }
    public DataTemplate ClosedTemplateInitiator { get; set; }
    public DataTemplate RejectedTemplate { get; set; }
    public DataTemplate RejectedTemplateInitiator { get; set; }
    public DataTemplate DeletedTemplate { get; set; }
    public DataTemplate DeletedTemplateInitiator { get; set; }
    public DataTemplate ClearedTemplate { get; set; }
    public DataTemplate ClearedTemplateInitiator { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        var currentUser = UserSettings.Instance.CURRENT_USER_ID;
        
        var chatType = item as PrivateChat;
        
        // This if has no braces, so the whole else-if chain is its body; an item that is not a
        // PrivateChat skips straight to the null return.
        if (chatType != null)
            // A chat not yet answered is stored as Created on both sides (ChatManager, the sync).
            if (chatType.ChatStatus is DAL.Models.App.Enums.ChatStatus.Pending or DAL.Models.App.Enums.ChatStatus.Created && chatType.RealInitiatorId == currentUser)
                return PendingTemplateInitiator;
            else if (chatType.ChatStatus is DAL.Models.App.Enums.ChatStatus.Pending or DAL.Models.App.Enums.ChatStatus.Created)
                return PendingTemplate;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Accepted && chatType.RealInitiatorId == currentUser)
                return AcceptedTemplateInitiator;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Accepted)
                return AcceptedTemplate;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Rejected && chatType.RealInitiatorId == currentUser)
                return RejectedTemplateInitiator;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Rejected)
                return RejectedTemplate;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Closed && chatType.RealInitiatorId == currentUser)
                return ClosedTemplateInitiator;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Closed)
                return ClosedTemplate;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Deleted && chatType.RealInitiatorId == currentUser)
                return DeletedTemplateInitiator;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Deleted)
                return DeletedTemplate;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Cleared && chatType.RealInitiatorId == currentUser)
                return ClearedTemplateInitiator;
            else if (chatType.ChatStatus == DAL.Models.App.Enums.ChatStatus.Cleared)
                return ClearedTemplate;
        
        // Reached for items that are not private chats and for any status outside the six handled.
        return null!;
    }
}
