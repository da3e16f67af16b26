using System.ComponentModel;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Models;
using Terminus.Message;
using Terminus.Services.Notifications;
using Terminus.Settings;
using Terminus.Views;

namespace Terminus.Pages.Chat;

public partial class ChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
}
