/*
 * Shows a horizontally scrolling ticker of news messages, with tap handlers that switch between
 * Shell routes, a register-interest modal and a back button that does nothing. OnAppearing
 * subscribes to the news service under a key and starts the ticker, and each notification on that
 * key restarts it. OnDisappearing drops that subscription, cancels the running loop and clears the
 * label. StartMarquee filters the service's messages against the running app version, builds
 * coloured spans and runs one linear animation pass after another. The passes stop once the shared
 * cancellation source is cancelled or replaced.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.System;
using Terminus.Helpers;
using Terminus.Pages.Main;
using Microsoft.Maui.ApplicationModel;
using Colors = Microsoft.Maui.Graphics.Colors;
using Point = Microsoft.Maui.Graphics.Point;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class MailsPage : ContentPage
{
    /// <summary>
    /// Supplies NewsMessages and AppInfo for the ticker, and the keyed Subscribe/Unsubscribe pair
    /// used in OnAppearing and OnDisappearing.
    /// </summary>
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;
    /// <summary>
    /// Cancellation source for the ticker loop that is running now. StartMarquee replaces it on
    /// each call and OnDisappearing cancels and clears it. The loop checks its token on every frame
    /// and before every pass.
    /// </summary>
    private CancellationTokenSource _marqueeCts;

    private readonly ISlackLogger _slackLogger;

    public MailsPage(
        ISystemNewsMessagesService systemNewsMessagesService, ISlackLogger slackLogger)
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
            // Every notification under this key rebuilds the ticker from the service's current
            // messages; the lambda does not await the restart task. OnDisappearing unsubscribes
            // with the same key.
            _systemNewsMessagesService.Subscribe("sys_news_mail", async _ => { StartMarquee(); });

            StartMarquee();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing calls: " + ex.Message);
        }
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        try
        {
            _systemNewsMessagesService.Unsubscribe("sys_news_mail");

            // Cancelling makes the running animation abort on its next frame and ends the pass
            // loop. Setting the field to null leaves no stale source for the next StartMarquee to
            // cancel.
            _marqueeCts?.Cancel();
            _marqueeCts = null;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // A null Handler means the label has no native view, so the abort and clear are
                // skipped.
                if (MarqueeLabel?.Handler == null) return;

                try
                {
                    // The name must match the one passed to Animate in StartMarquee, or the
                    // animation is not found.
                    MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                }
                catch
                {
                }
                finally
                {
                    MarqueeLabel.FormattedText = null;
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On disappearing chats: " + ex.Message);
        }
    }

    // ---------------- MARQUEE ----------------
    // ---------------- MARQUEE (looping edition) ----------------
    private async Task StartMarquee()
    {
        try
        {
            // cancel any previous loop
            _marqueeCts?.Cancel();
            // Each call gets a fresh source, so a loop still holding the old token stops while the
            // new loop runs on the new one.
            _marqueeCts = new CancellationTokenSource();
            var token = _marqueeCts.Token;


            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler == null) return;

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
            });


            // ------------------------------
            //  Build the text ONLY ONCE
            // ------------------------------
            var messages = _systemNewsMessagesService.NewsMessages;

            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Uses the informational version first, then the assembly version, then "unknown".
            var version = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                              ?.InformationalVersion
                          ?? asm.GetName().Version?.ToString()
                          ?? "unknown";

            // Remove hash after "+"
            var numericOnly = version.Split('+')[0];
            // If AppInfo.AppVersion equals the version without its "+" suffix, messages with
            // status "update" (any case) are dropped. Example: "1.2.3+abc" becomes "1.2.3", and an
            // AppVersion of "1.2.3" hides update messages. A null AppInfo never matches, so every
            // message is kept.
            var filtered = _systemNewsMessagesService.AppInfo?.AppVersion == numericOnly?
                messages.Where(m => !string.Equals(m.Status, "update", StringComparison.OrdinalIgnoreCase))
                    .ToList() : messages.ToList();
            // With nothing to show, the label is cleared and no animation starts.
            if (!filtered.Any())
            {
                MarqueeLabel.FormattedText = null;
                return;
            }

            // Compose the formatted text blocks
            var formatted = new FormattedString();

            // Repeat the message batch to create a continuous loop
            const int loopRepeats = 3; // repeat messages N times to simulate loop
            // Each message adds an icon span and a text span per repeat, so two messages give 2 ×
            // 2 × 3 = 12 spans.
            for (int i = 0; i < loopRepeats; i++)
            {
                foreach (var msg in filtered)
                {
                    // icon span
                    formatted.Spans.Add(new Span { Text = "⚠ ", TextColor = Colors.Yellow });
                    // text span
                    formatted.Spans.Add(new Span
                    {
                        Text = msg.MessageText + "   ",
                        TextColor = GetColorByStatus(msg.Status)
                    });
                }
            }


            // ------------------------------
            // Start the looping animation
            // ------------------------------
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The scroll view's width is both the start position and part of the distance, so
                // it must be measured first.
                await WaitForLayout(MarqueeScroll);

                // The label is hidden and moved past the right edge before the text is assigned,
                // so new text is not drawn at its resting position.
                MarqueeLabel.Opacity = 0;
                MarqueeLabel.TranslationX = MarqueeScroll.Width;

                MarqueeLabel.FormattedText = formatted;

                // The label's width is only known after layout measures the new text.
                await WaitForLayout(MarqueeLabel);
                MarqueeLabel.Opacity = 1;
                double labelWidth = MarqueeLabel.Width;
                double scrollWidth = MarqueeScroll.Width;

                // Text that fits the visible area stays still at offset 0 and no loop starts.
                if (labelWidth <= scrollWidth)
                {
                    // text is small → no need for infinite loop
                    MarqueeLabel.TranslationX = 0;
                    return;
                }

                double speed = 50; // pixels per second
                // Each pass covers labelWidth + scrollWidth pixels. Example: 1200 + 400 = 1600 px
                // at 50 px/s gives 32 s, that is 32000 ms.
                uint duration = (uint)((labelWidth + scrollWidth) / speed * 1000.0);
                
                async Task LoopAnimation()
                {
                    // Each pass puts the label back at the right edge and runs one animation.
                    // Awaiting the completion source keeps the passes in sequence, with none
                    // overlapping.
                    while (!token.IsCancellationRequested)
                    {
                        MarqueeLabel.TranslationX = scrollWidth;
                        
                        var tcs = new TaskCompletionSource<bool>();

                        // The animation ticks every 16 ms with linear easing. The finished
                        // callback completes the pass so the next one can start.
                        MarqueeLabel.Animate(
                            "MarqueeScrollAnim",
                            progress =>
                            {
                                // Cancellation is checked on every frame, so a restart or leaving
                                // the page stops the motion mid-pass.
                                if (token.IsCancellationRequested)
                                {
                                    MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                                    tcs.TrySetResult(false);
                                    return;
                                }

                                double start = scrollWidth;
                                double end = -labelWidth;
                                // Linear interpolation from scrollWidth to -labelWidth. With the
                                // numbers above, progress 0.5 gives 400 + (-1600 × 0.5) = -400.
                                MarqueeLabel.TranslationX = start + (end - start) * progress;
                            },
                            16,
                            duration,
                            Easing.Linear,
                            (v, c) => { tcs.TrySetResult(true); }
                        );

                        await tcs.Task;
                    }
                }

                // Awaited inside the main-thread delegate, so StartMarquee does not finish until
                // the loop is cancelled.
                await LoopAnimation();
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while starting marquee: " + ex.Message);
        }
    }

    private Microsoft.Maui.Graphics.Color GetColorByStatus(string status)
    {
        // Matching is case-insensitive through ToLower, and any unlisted status is drawn white.
        return status.ToLower() switch
        {
            "critical" => Color.FromArgb("#FF4C78"), // Red
            "subscription" => Colors.OrangeRed,
            "warning" => Color.FromArgb("#FFB86C"), // Orange
            "update" => Color.FromArgb("#BD93F9"), // Violet/Blue
            "announcement" => Color.FromArgb("#CFA0FF"), // Soft Purple
            "info" => Color.FromArgb("#8BE9FD"), // Cyan
            "event" => Color.FromArgb("#9995B7"), // Light Periwinkle
            _ => Color.FromArgb("#FFFFFF") // Default White
        };
    }

    private async Task WaitForLayout(VisualElement element)
    {
        // Polls every 50 ms, at most 20 times, so the wait is about one second at most. It returns
        // even if the size is still zero, and callers then read whatever width is there.
        for (int attempts = 0; (element.Width <= 0 || element.Height <= 0) && attempts < 20; attempts++)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each tab handler navigates to an absolute Shell route with animation turned off.
    /// </summary>
    private async void OnFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage", false);
    }

    private async void OnGFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupChatsPage", false);
    }

    private async void OnMailTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MailsPage", false);
    }

    private async void OnCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//CallsPage", false);
    }

    private async void OnGroupCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupCallsPage", false);
    }

    private async void OnRegisterInterestClicked(object sender, EventArgs e)
    {
        // Opens the modal on top of the page, without animation.
        await Navigation.PushModalAsync(
            new Pages.Modals.RegisterInterestModal(),
            false);
    }

    /// <summary>
    /// Returning true marks the back press as handled, so the page stays where it is.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Disable hardware back button (Android).
        // Return true means "we handled it", so the page won't go back.
        return true; // fully disable
    }
}
