using Terminus.BLL.Interfaces;

namespace Terminus.Helpers
{
    public class UnauthorizedHandler : IUnauthorizedHandler
    {
        private static bool _isLogoutInProgress = false;

        public async Task HandleUnauthorizedAsync(string? reason = null)
        {
            if (_isLogoutInProgress)
                return;

            _isLogoutInProgress = true;

            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (Shell.Current is AppShell shell)
                        {
                            try
                            {
                                await Task.Delay(1000);
                                await shell.OnLogout();
                            }
                            catch (Exception)
                            {
                                // Silent fail - let app continue
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Silent fail - don't crash the app
                        System.Console.WriteLine($"UI logout error: {ex}");
                    }
                });
            }
            finally
            {
                await Task.Delay(500);
                _isLogoutInProgress = false;
            }
        }
    }
}
