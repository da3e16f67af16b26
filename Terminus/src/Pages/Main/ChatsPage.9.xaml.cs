/*
 * Declares the chats page's nested private state type, here given only an empty parameterless
 * constructor.
 */
using System.ComponentModel;
using Terminus.Helpers;
using Terminus.Models;
using Terminus.Models.Chat;
using Terminus.Reuse;
using Terminus.Services;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
    private sealed partial class ChatsState
    {
        /// <summary>
        /// Runs no setup of its own, so construction needs no arguments.
        /// </summary>
        public ChatsState()
        {
        }
    }
}
