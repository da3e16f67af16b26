#region Using Directives

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Terminus.BLL.Repositories;
using Terminus.BLL.Repositories.Interfaces;
using Terminus.DAL.Repositories;
using Terminus.DAL.Repositories.Interfaces;
using Terminus.Helpers; 
using Terminus.Pages.LeftSide;
using Terminus.ResourcesLogic;
using Terminus.Settings.Services;


#endregion

namespace Terminus.Pages.Main;

public partial class GroupChatsPage : ContentPage, INotifyPropertyChanged
{
}
