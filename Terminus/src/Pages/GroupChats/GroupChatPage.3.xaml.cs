using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
}
