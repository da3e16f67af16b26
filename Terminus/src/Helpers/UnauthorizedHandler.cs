/*
 * Logs the user out through the app shell when an unauthorized signal arrives, running only one
 * logout at a time. A static flag, checked and set under a lock, makes overlapping calls return at
 * once; it clears only after the attempt plus a short delay.
 */
using Terminus.BLL.Interfaces;

namespace Terminus.Helpers
{
    public class UnauthorizedHandler : IUnauthorizedHandler
    {
        /// <summary>
        /// Static, so every instance of the handler shares one guard.
        /// </summary>
        private static bool _isLogoutInProgress = false;
        private static readonly object _logoutLock = new object();

        public async Task HandleUnauthorizedAsync(string? reason = null)
        {
            lock (_logoutLock)
            {
                if (_isLogoutInProgress)
                    return;

                _isLogoutInProgress = true;
            }

            try
            {
                // Runs on the UI thread; if the shell isn't an AppShell, nothing happens but the
                // flag still resets.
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
                            catch (Exception ex)
                            {
                                // Log the error - let app continue
                                System.Console.WriteLine($"Shell logout error: {ex}");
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
                // Keeps the guard set for half a second, so trailing calls are ignored.
                await Task.Delay(500);
                _isLogoutInProgress = false;
            }
        }
    }
}
