/*
 * Runs a scrolling news ticker on the group-calls page and sends tab taps to other shell pages. On
 * appearing, the page subscribes to the news service under one key so that each news update
 * rebuilds the ticker, and it also builds the ticker once straight away. On disappearing, it
 * unsubscribes, cancels the running animation token and clears the label. StartMarquee filters and
 * formats the messages, then measures and animates the label on the main thread, looping until its
 * token is cancelled. Each call cancels the previous loop's token through the shared _marqueeCts
 * before starting its own.
 */
using System.Reflection;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.System;
using Terminus.Helpers;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class GroupCallsPage : ContentPage
{
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;
    /// <summary>
    /// Token source for the current scroll loop. It is replaced on each StartMarquee and cancelled
    /// then or on disappearing, so an older loop stops at its next token check.
    /// </summary>
    private CancellationTokenSource? _marqueeCts;
    private readonly ISlackLogger _slackLogger;

    public GroupCallsPage(ISystemNewsMessagesService systemNewsMessagesService, ISlackLogger slackLogger)
    {
        _systemNewsMessagesService = systemNewsMessagesService;
        _slackLogger = slackLogger;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // The callback ignores its argument and does not await StartMarquee, which logs its
            // own errors.
            _systemNewsMessagesService.Subscribe("sys_news_group_calls", async (_) =>
{
    StartMarquee();
});

            // Not awaited, so OnAppearing returns while the ticker keeps animating.
            StartMarquee();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Failed On appearing calls: {ex.Message}");
        }
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        try
        {
            // Unsubscribing first means no later news update starts a new ticker once the page is
            // hidden.
            _systemNewsMessagesService.Unsubscribe("sys_news_group_calls");
            _marqueeCts?.Cancel();
            _marqueeCts = null;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The label is only touched while it still has a native handler attached.
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {
                        // Any failure from aborting is ignored, and the finally block still clears
                        // the text.
                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch { }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Failed On disappearing chats: {ex.Message}");
        }
    }

    private async Task StartMarquee()
    {
        try
        {
            _marqueeCts?.Cancel();
            _marqueeCts = new CancellationTokenSource();
            // The token is captured locally, so this loop checks its own cancellation rather than
            // that of a later replacement.
            var token = _marqueeCts.Token;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {

                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch { }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });

            var news = _systemNewsMessagesService.NewsMessages;

            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var appVersionAttr = executingAssembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            // Falls back from the informational version to the assembly version, then to
            // "unknown".
            var currentAppVersion = appVersionAttr?.InformationalVersion ?? executingAssembly.GetName().Version?.ToString() ?? "unknown";

            // Remove the build metadata if present (e.g. "1.0.0+commithash" → "1.0.0")
            currentAppVersion = currentAppVersion.Split('+')[0];

            // When the service's app version matches the running one, "update" messages are
            // dropped, case-insensitively. For example, "1.2.0" against "1.2.0+abc", which becomes
            // "1.2.0", hides update notices; any mismatch keeps every message.
            var messages = _systemNewsMessagesService.AppInfo?.AppVersion == currentAppVersion ? news.Where(m => !string.Equals(m.Status, "update", StringComparison.OrdinalIgnoreCase)).ToList()
            :  news.ToList();

            if (!messages.Any())
            {
                MarqueeLabel.FormattedText = null;
                return;
            }            
            var formatted = new FormattedString();
            // The list is repeated three times, and each message adds a yellow warning sign plus
            // its text and three spaces, so two messages give 12 spans.
            for (int i = 0; i < 3; i++)
            {
                foreach (var msg in messages)
                {
                    formatted.Spans.Add(new Span
                    {
                        Text = "⚠ ",
                        TextColor = Colors.Yellow
                    });
                    formatted.Spans.Add(new Span
                    {
                        Text = msg.MessageText + "   ",
                        TextColor = GetColorByStatus(msg.Status)
                    });
                }
            }
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The container must have a width before it can serve as the starting offset.
                await WaitForLayout(MarqueeScroll);

                // Hidden and parked at the right edge so the new text isn't seen before it is
                // measured.
                MarqueeLabel.Opacity = 0;
                MarqueeLabel.TranslationX = MarqueeScroll.Width;
                MarqueeLabel.FormattedText = formatted;
                await WaitForLayout(MarqueeLabel);

                MarqueeLabel.Opacity = 1;
                var labelWidth = MarqueeLabel.Width;
                var scrollWidth = MarqueeScroll.Width;
                // Text only scrolls when it is wider than the viewport; otherwise it is pinned at
                // the left.
                if (labelWidth > scrollWidth)
                {
                    var speedPxPerSec = 50.0;
                    // Covers the full travel from the right edge until the text leaves on the
                    // left, at 50 px/s. A 1500 px label in a 400 px view gives 1900 / 50 * 1000 =
                    // 38000 ms.
                    var duration = (uint)((labelWidth + scrollWidth) / speedPxPerSec * 1000);

                    async Task Loop()
                    {
                        // Each pass resets the label to the right edge, runs one animation, and
                        // waits until it finishes or is cancelled.
                        while (!token.IsCancellationRequested)
                        {
                            MarqueeLabel.TranslationX = scrollWidth;
                            var tcs = new TaskCompletionSource<bool>();
                            MarqueeLabel.Animate(
                                "MarqueeScrollAnim",
                                progress =>
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                                        tcs.TrySetResult(false);
                                        return;
                                    }
                                    // Progress 0 to 1 moves TranslationX from scrollWidth to
                                    // -labelWidth, for example 400 to -1500.
                                    MarqueeLabel.TranslationX = scrollWidth + (-labelWidth - scrollWidth) * progress;
                                },
                                rate: 16,
                                length: duration,
                                easing: Easing.Linear,
                                finished: (v, c) => tcs.TrySetResult(true)
                            );
                            await tcs.Task;
                        }
                    }

                    // Awaiting here keeps StartMarquee pending until the token is cancelled.
                    await Loop();
                }
                else
                {
                    MarqueeLabel.TranslationX = 0;
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while starting marquee: {ex.Message}");
        }
    }

    /// <summary>
    /// Status is compared in lower case, and any unknown status is shown in white.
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

    private async Task WaitForLayout(VisualElement element)
    {
        // Polls every 50 ms for at most 20 tries, about one second. After that it returns anyway,
        // so callers may still read zero sizes.
        for (int attempts = 0; (element.Width <= 0 || element.Height <= 0) && attempts < 20; attempts++)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The tab handlers go to absolute shell routes without animation.
    /// </summary>
    private async void OnFlashTapped(object sender, EventArgs e)
    {
        //flash
        await Shell.Current.GoToAsync("//ChatsPage", false);
    }

    private async void OnGFlashTapped(object sender, EventArgs e)
    {
        //gflash 
        await Shell.Current.GoToAsync("//GroupChatsPage", false);
    }

    private async void OnMailTapped(object sender, EventArgs e)
    {
        //Mail
        await Shell.Current.GoToAsync("//MailsPage", false);
    }

    private async void OnCallTapped(object sender, EventArgs e)
    {
        //call
        await Shell.Current.GoToAsync("//CallsPage", false);
    }

    /// <summary>
    /// Targets this page's own route.
    /// </summary>
    private async void OnGroupCallTapped(object sender, EventArgs e)
    {
        //gcall active
        await Shell.Current.GoToAsync("//GroupCallsPage", false);
    }

    private async void OnRegisterInterestClicked(object sender, EventArgs e)
    {
        // A new modal instance is pushed, without animation, on every click.
        await Navigation.PushModalAsync(new Pages.Modals.RegisterInterestModal(), false);
    }


    /// <summary>
    /// Returning true consumes the hardware back button, so it never leaves this page.
    /// </summary>
    protected override bool OnBackButtonPressed() => true;
}
