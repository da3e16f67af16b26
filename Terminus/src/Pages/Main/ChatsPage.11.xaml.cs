using System.ComponentModel;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Configuration;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Terminus.Helpers;
using Terminus.Helpers.Drawing;
using Terminus.Models.Designer.CRUD;
using Terminus.Models.Designer.Export.Android;
using Terminus.Models.Designer.Export.DesktopWeb;
using Terminus.Services.Controls;
using Terminus.Services.WebView;
using Terminus.Popups;
using Terminus.Services.WebView.Bridge;
using Terminus.Controls.Multimedia;
using Forms = Microsoft.Maui.Controls.Application;
using NavigationMode = Terminus.Services.Controls.NavigationMode;

namespace Terminus.Pages.Main
{
    [StaticPage]
    public partial class ChatsPage
        : ContentPage, INotifyPropertyChanged
    {

    }
}
