using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Terminus.Classes;
using Microsoft.Maui.Handlers;
using System.ComponentModel;
using Terminus.Helpers;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
}
