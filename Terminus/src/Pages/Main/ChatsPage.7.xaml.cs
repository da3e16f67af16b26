using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using System.ComponentModel;
using Terminus.AI;
using Terminus.Helpers;
using Terminus.Discord;
using Terminus.Pages.Main.ChatRooms;
using Terminus.Pages.Main.Friends;
using Terminus.Settings;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage,
    INotifyPropertyChanged
{
}
