/*
 * Registers the platform app delegate, which builds the app through MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace Terminus
{
    [Register("AppDelegate")]
    public class AppDelegate : Microsoft.Maui.MauiUIApplicationDelegate
    {
        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
