// The call page's message channel from its page script (callWindows.html): the bridge gives the
// script window.ipcPost, and each string the script posts reaches OnJsMessage, possibly off the UI
// thread. On Windows it is WebView2's web message channel. Elsewhere it is a plain stand-in: there
// is no browser engine here, so nothing is attached and no message arrives.
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif

namespace Terminus.Helpers;

public static class WebView2Bridge
{
    public static event Action<string>? OnJsMessage;

#if WINDOWS
    public static async void Attach(WebView webView)
    {
        if (webView.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 view) return;
        await view.EnsureCoreWebView2Async();
        view.CoreWebView2.WebMessageReceived -= Received;
        view.CoreWebView2.WebMessageReceived += Received;
        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.ipcPost = m => window.chrome.webview.postMessage(m);");
    }

    public static void Detach(WebView webView)
    {
        if ((webView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)?.CoreWebView2 is { } core)
            core.WebMessageReceived -= Received;
    }

    static void Received(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args) => OnJsMessage?.Invoke(args.TryGetWebMessageAsString());
#else
    public static void Attach(WebView webView) { }

    public static void Detach(WebView webView) { }
#endif
}
