/*
 * Part of a MAUI content page that declares its own property-changed event and keeps a
 * true-initialized flag and a top bar field.
 */
using System.ComponentModel;
using Microsoft.Maui.Layouts;
using Terminus.Helpers;
using Terminus.Pages.Base;
using Terminus.Resources;
using Terminus.ViewModels.Attributes;
using Terminus.ViewModels.Main;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class GroupChatsPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Bindings subscribe here to learn which page property changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    bool updatedClickable = true;
    TopBar topBar;
}
