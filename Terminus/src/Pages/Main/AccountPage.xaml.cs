/*
 * Declares part of a MAUI content page that raises property-change notifications and carries the
 * StaticPage attribute, with a private nested helper type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Text.Json;
using Terminus.Classes;
using Terminus.Data;
using Terminus.Helpers;

namespace Terminus.Pages.Main
{
    [StaticPage]
    public partial class ChatsPage : ContentPage, INotifyPropertyChanged
    {
        private sealed partial class ChatHelper
        {
            /// <summary>
            /// Takes no arguments and does no work, so creating a helper sets no state of its own.
            /// </summary>
            public ChatHelper()
            {
            }
        }
    }
}
