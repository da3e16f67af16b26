/*
 * Defines ChatsPage's parameterless constructor, which builds the XAML-defined page; the using
 * aliases make names like Grid and WebView resolve to the MAUI or Terminus types.
 */
#region

using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Terminus.DAL.Queries;
using Terminus.Handlers.UIHandlers;
using Terminus.Helpers;
using Terminus.Settings;
using ContentPage = Microsoft.Maui.Controls.ContentPage;
using Dimension = Microsoft.Maui.Dimension;
using Grid = Microsoft.Maui.Controls.Grid;
using ScrollView = Microsoft.Maui.Controls.ScrollView;
using TextDecorations = Microsoft.Maui.TextDecorations;
using WebView = Terminus.Controls.WebView;
using static Terminus.Handlers.UIHandlers.TextEntry;
using Application = Microsoft.Maui.Controls.Application;

#endregion

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged {
    public ChatsPage() {
        // This must run before any code touches elements named in the XAML, since their fields
        // stay unset until the markup loads.
        InitializeComponent();
    }
}
