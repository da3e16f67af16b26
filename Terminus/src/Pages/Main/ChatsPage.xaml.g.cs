#pragma warning disable CS9100
#nullable enable
[assembly: global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Assembly", "CA2252:This API requires opting into preview features", Justification = "XAML internal types")]
namespace Terminus.Pages.Main {
    [global::Terminus.Helpers.StaticPage]
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Pages\\Main\\ChatsPage.xaml")]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.TerminusVtableClasses.Terminus_AppShellWinRTTypeDetails))]
    public partial class ChatsPage : global::Microsoft.Maui.Controls.ContentPage, global::System.ComponentModel.INotifyPropertyChanged {
        private sealed partial class InnerState
        {
            public InnerState()
            {
            }
        }
    }
}
#pragma warning restore CS9100
