/*
 * Holds part of the chat page's state: a sync flag and a refresh caption that notify bindings
 * through PropertyChanged, a plain refresh flag, and two message lists that are created empty the
 * first time they are read.
 */
using System.ComponentModel;
using Terminus.BLL.Services;
using Terminus.BLL.SyncWS;
using Terminus.DAL.Entities;
using Terminus.Dialogs;
using Terminus.ExtensionMethods;
using Terminus.Helpers;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
    #region Properties

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isListSyncing;

    public bool IsListSyncing
    {
        get => _isListSyncing;
        // The event is raised on every assignment, even when the new value equals the old one.
        set
        {
            _isListSyncing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsListSyncing)));
        }
    }

    /// <summary>
    /// This flag is not bound, because setting it raises no change event.
    /// </summary>
    bool IsChatListRefreshing = false;

    string _chatListRefreshingText;
    public string ChatListRefreshingText
    {
        get => _chatListRefreshingText;
        set
        {
            _chatListRefreshingText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChatListRefreshingText)));
        }
    }

    private List<ChatMessage> _chatsForCreatedConversation;

    public List<ChatMessage> ChatsForCreatedConversation
    {
        get
        {
            // Because of this check, assigning null through the setter only lasts until the next
            // read, which replaces it with a new empty list.
            if (_chatsForCreatedConversation == null)
                _chatsForCreatedConversation = new List<ChatMessage>() { };

            return _chatsForCreatedConversation;
        }
        set => _chatsForCreatedConversation = value;
    }

    private List<ChatMessage> _chatsForDelivered;

    public List<ChatMessage> ChatsForDelivered
    {
        get
        {
            // This list follows the same lazy rule as the conversation list above.
            if (_chatsForDelivered == null)
                _chatsForDelivered = new List<ChatMessage>() { };

            return _chatsForDelivered;
        }
        set => _chatsForDelivered = value;
    }

    #endregion
}
