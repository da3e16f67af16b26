/*
 * Shows and edits the user's profile and runs a scrolling news ticker on the page. On appearing,
 * the profile's name and avatar are loaded, and the ticker is built from the news service's
 * messages; each news notification rebuilds it. A picked image is center-cropped, resized and kept
 * as base64 in _base64Avatar until Save sends it locally and to the server, then navigates to
 * chats. _marqueeCts links each ticker run to the next: every start cancels the previous loop, and
 * OnDisappearing cancels the last one and unsubscribes. Errors are sent to the logger instead of
 * being shown to the user.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SkiaSharp;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings;

namespace Terminus.Pages.Main;

public partial class Profile : ContentPage
{
    private readonly IUserManager _userManager;
    /// <summary>
    /// Current avatar as base64, set by profile load or the picker and sent on save; stays null if
    /// the profile had none and nothing was picked.
    /// </summary>
    private string? _base64Avatar;
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;
    /// <summary>
    /// Cancellation for the ticker loop now running; replaced on each StartMarquee and cleared on
    /// disappearing.
    /// </summary>
    private CancellationTokenSource? _marqueeCts;
    private readonly ISlackLogger _slackLogger;
    private readonly IApiService _apiService;

    public Profile(IUserManager userManager, ISystemNewsMessagesService systemNewsMessagesService, ISlackLogger slackLogger,
        IApiService apiService)
    {
        // Set before InitializeComponent so XAML bindings resolve against the page itself.
        BindingContext = this;
        _userManager = userManager;
        _slackLogger = slackLogger;
        _apiService = apiService;
        _systemNewsMessagesService = systemNewsMessagesService;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited (async void), so profile loading runs alongside ticker setup and handles its
        // own errors.
        LoadProfileAsync();

        try
        {
            // Each news notification restarts the ticker without awaiting it; the same key is
            // unsubscribed in OnDisappearing.
            _systemNewsMessagesService.Subscribe("sys_news_calls", async obj =>
            {
                StartMarquee();
            });
            StartMarquee();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing calls: " + ex.Message);
        }
    }

    private async Task StartMarquee()
    {
        try
        {
            // Cancelling the old source ends the previous loop: its frame callback sees the token,
            // aborts the animation and lets the while loop exit.
            _marqueeCts?.Cancel();
            _marqueeCts = new CancellationTokenSource();
            var token = _marqueeCts.Token;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // A label without a handler is not attached yet and is skipped.
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {
                        // Abort failures are swallowed; the finally still clears the old text.
                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch
                    {
                    }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });

            var messages = _systemNewsMessagesService.NewsMessages;
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Prefers the informational version, falls back to the assembly version, then to
            // "unknown".
            var rawVersion = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                 ?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "unknown";

            // Drops build metadata, e.g. "1.4.2+abc123" becomes "1.4.2", so it compares with the
            // version reported by the news service.
            var appVersion = rawVersion.Split('+')[0];

            // When the running version equals the reported one, messages with status "update" (any
            // case) are hidden; otherwise all are shown.
            var filteredMessages =
                _systemNewsMessagesService.AppInfo?.AppVersion == appVersion
                    ? messages
                        .Where(m => !string.Equals(
                            m.Status,
                            "update",
                            StringComparison.OrdinalIgnoreCase))
                        .ToList()
                    : messages.ToList();

            if (!filteredMessages.Any())
            {
                MarqueeLabel.FormattedText = null;
                return;
            }

            var formatted = new FormattedString();

            // The message list is repeated three times, each message as a yellow warning glyph
            // plus its colored text and a three-space gap.
            for (int i = 0; i < 3; i++)
            {
                foreach (var msg in filteredMessages)
                {
                    formatted.Spans.Add(new Span
                    {
                        Text = "⚠ ",
                        TextColor = Colors.Yellow,
                    });

                    formatted.Spans.Add(new Span
                    {
                        Text = msg.MessageText + "   ",
                        TextColor = GetColorByStatus(msg.Status),
                    });
                }
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Waits for the scroll view's size so its width is usable as the start position.
                await WaitForLayout(MarqueeScroll);

                // Hidden and placed past the right edge before the text is set, so new text does
                // not flash at position 0.
                MarqueeLabel.Opacity = 0;
                MarqueeLabel.TranslationX = MarqueeScroll.Width;
                MarqueeLabel.FormattedText = formatted;

                await WaitForLayout(MarqueeLabel);
                MarqueeLabel.Opacity = 1;

                double labelWidth = MarqueeLabel.Width;
                double scrollWidth = MarqueeScroll.Width;

                // Scrolls only when the text is wider than the view; otherwise it rests at 0.
                if (labelWidth > scrollWidth)
                {
                    double pixelsPerSecond = 50;
                    // Travel is labelWidth + scrollWidth at 50 px/s; a 1200 px label in a 400 px
                    // view gives 1600 / 50 = 32 s, so 32000 ms.
                    uint duration = (uint)((labelWidth + scrollWidth) / pixelsPerSecond * 1000);

                    // Each pass restarts from the right edge; the loop ends once the token is
                    // cancelled.
                    while (!token.IsCancellationRequested)
                    {
                        MarqueeLabel.TranslationX = scrollWidth;

                        var tcs = new TaskCompletionSource<bool>();

                        MarqueeLabel.Animate("MarqueeScrollAnim",
                            progress =>
                            {
                                // Checked on every frame so a cancelled run stops mid-pass and
                                // releases the awaiting loop.
                                if (token.IsCancellationRequested)
                                {
                                    MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                                    tcs.TrySetResult(false);
                                    return;
                                }

                                double startX = scrollWidth;
                                double endX = -labelWidth;
                                // Linear move from scrollWidth to -labelWidth; with the numbers
                                // above, progress 0.5 gives 400 + (-1600) * 0.5 = -400.
                                MarqueeLabel.TranslationX = startX + (endX - startX) * progress;
                            },
                            rate: 16,
                            length: duration,
                            easing: Easing.Linear,
                            finished: (v, c) => tcs.TrySetResult(true));

                        // Both the abort path and the finished callback use TrySetResult, so
                        // whichever fires first completes the pass and the other is ignored.
                        await tcs.Task;
                    }
                }
                else
                {
                    MarqueeLabel.TranslationX = 0;
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while starting marquee: " + ex.Message);
        }
    }
    /// <summary>
    /// Polls every 50 ms, at most 20 times (about 1 s), until width and height are positive; on
    /// timeout it returns silently and callers go on with whatever size is set.
    /// </summary>
    private async Task WaitForLayout(VisualElement element)
    {
        int attempts = 0;
        while ((element.Width <= 0 || element.Height <= 0) && attempts < 20)
        {
            await Task.Delay(50);
            attempts++;
        }
    }
    /// <summary>
    /// Matches the status ignoring case; unknown statuses get white.
    /// </summary>
    private Color GetColorByStatus(string status)
    {
        return status.ToLower() switch
        {
            "critical" => Color.FromArgb("#FF4C78"),
            "subscription" => Colors.OrangeRed,
            "warning" => Color.FromArgb("#FFB86C"),
            "update" => Color.FromArgb("#BD93F9"),
            "announcement" => Color.FromArgb("#CFA0FF"),
            "info" => Color.FromArgb("#8BE9FD"),
            "event" => Color.FromArgb("#9995B7"),
            _ => Color.FromArgb("#FFFFFF")
        };
    }

    /// <summary>
    /// Runs unawaited; a missing profile gives an empty name, and a missing avatar falls back to
    /// the bundled person image.
    /// </summary>
    private async void LoadProfileAsync()
    {
        try
        {
            var profile = await _userManager.LoadProfileAsync();

            FullNameEntry.Text = profile?.FullName ?? "";

            if (!string.IsNullOrEmpty(profile?.AvatarBase64))
            {
                // Kept so that saving without picking a new image resends the existing avatar.
                _base64Avatar = profile.AvatarBase64;

                // The base64 is decoded again each time the image source opens its stream.
                AvatarImage.Source = ImageSource.FromStream(() =>
                    new MemoryStream(Convert.FromBase64String(_base64Avatar)));
            }
            else
            {
                AvatarImage.Source = "person.png";
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while loading profile: " + ex.Message);
        }
    }

    private async void OnChangeAvatarClicked(object sender, EventArgs e)
    {
        try
        {
            // Brief color flash on the frame as tap feedback before the picker opens.
            AvatarFrame.BackgroundColor = Color.FromArgb("#444466");
            await Task.Delay(120);
            AvatarFrame.BackgroundColor = Color.FromArgb("#313382");

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select a photo",
                FileTypes = FilePickerFileType.Images
            });

            // A null result means the picker was cancelled; the avatar is left unchanged.
            if (result != null)
            {
                using var stream = await result.OpenReadAsync();
                // Only replaces the in-memory avatar; nothing is stored until Save.
                _base64Avatar = await ResizeAndConvertToBase64Async(stream, maxWidth: 512, maxHeight: 512);

                AvatarImage.Source =
                    ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(_base64Avatar)));
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while OnChangeAvatarClicked: " + ex.Message);
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        try
        {
            // The same DTO goes to the local update and to the server request.
            var request = new UserProfileDTO()
            {
                FullName = FullNameEntry.Text,
                AvatarBase64 = _base64Avatar,
            };

            // Steps run in order: local update, shell data refresh, server request, then local
            // update from the server response and navigation. Any exception, including a missing
            // current user id, logs and skips the rest, leaving the page open.
            await _userManager.UpdateProfileAsync(request, Terminus.Settings.Settings.UserSettings.Instance.CURRENT_USER_ID!.Value);
            await ((AppShell)Shell.Current).LoadUserData();

            // The endpoint is the user-data base URL with "UpdateUserAvatar" appended.
            var profileData = await _apiService.SendRequestAsyncWithJWT<UserProfileDTO, UserProfileFullDTO>(
                Terminus.Settings.Settings.GlobalSettings.Instance.API_USER_DATA + "UpdateUserAvatar",
                request);
                
            await _userManager.UpdateProfileFromServerAsync(profileData);
            await Shell.Current.GoToAsync("//ChatsPage", false);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while saving profile: " + ex.Message);
        }
    }

    /// <summary>
    /// Crops the centered square, e.g. 1200x800 gives size 800, x = 200, y = 0, then resizes it to
    /// maxWidth x maxHeight and returns PNG bytes as base64. Failures are logged and rethrown as a
    /// generic exception, which the caller logs again.
    /// </summary>
    private async Task<string> ResizeAndConvertToBase64Async(Stream originalStream, int maxWidth, int maxHeight)
    {
        try
        {
            using var originalBitmap = SKBitmap.Decode(originalStream);
            if (originalBitmap == null)
                throw new InvalidOperationException("Failed to decode image stream.");

            int size = Math.Min(originalBitmap.Width, originalBitmap.Height);
            int x = (originalBitmap.Width - size) / 2;
            int y = (originalBitmap.Height - size) / 2;

            using var squaredBitmap = new SKBitmap(size, size);
            originalBitmap.ExtractSubset(squaredBitmap, new SKRectI(x, y, x + size, y + size));

            using var resizedBitmap =
                squaredBitmap.Resize(new SKImageInfo(maxWidth, maxHeight), SKFilterQuality.High);
            if (resizedBitmap == null)
                throw new InvalidOperationException("Failed to resize image.");

            using var image = SKImage.FromBitmap(resizedBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);

            return Convert.ToBase64String(data.ToArray());
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while resizing image: " + ex.Message);
            throw new Exception("Failed to resize image.");
        }
    }

    /// <summary>
    /// Navigation handlers go to absolute routes without animation.
    /// </summary>
    private async void OnFlashTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage", false);
    }

    private async void OnGFlashTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupChatsPage", false);
    }

    private async void OnMailTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MailsPage", false);
    }

    private async void OnCallTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//CallsPage", false);
    }

    private async void OnGroupCallTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupCallsPage", false);
    }

    /// <summary>
    /// Returning true consumes the back press; navigation to chats is posted to the main thread
    /// instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () => { await Shell.Current.GoToAsync("//ChatsPage", false); });
        return true;
    }

    private async void OnOpenMenuClicked(object? sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }
    
    /// <summary>
    /// Unsubscribes first so no news notification restarts the ticker, then cancels the loop and
    /// clears the label the same way StartMarquee does.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        try
        {
            _systemNewsMessagesService.Unsubscribe("sys_news_calls");
            _marqueeCts?.Cancel();
            _marqueeCts = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {
                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch
                    {
                    }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On disappearing chats: " + ex.Message);
        }
    }
}
