using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.ComponentModel;
using WinRT;

#pragma warning disable 649
namespace Terminus.Pages.Chat;

[global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Pages\\Chat\\ChatPage.xaml")]
[global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
[global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.TerminusVtableClasses.Terminus_AppShellWinRTTypeDetails))]
public partial class ChatPage : global::Microsoft.Maui.Controls.ContentPage, global::Microsoft.Maui.Controls.IQueryAttributable, global::System.ComponentModel.INotifyPropertyChanged
{
    private sealed partial class sl
    {
    }
}
