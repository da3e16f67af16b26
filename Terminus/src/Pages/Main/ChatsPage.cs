/*
 * Part of the chats page: it matches private chats against a search query, deletes a chat once the
 * user confirms in a modal, and runs a looping marquee that scrolls formatted text across a scroll
 * view. The marquee waits for layout before measuring widths and stops when its cancellation token
 * is signalled.
 */
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Terminus;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.System;
using Terminus.Helpers;
using Terminus.Pages.Modals;
using Teldevik.Infrastructure;

namespace Terminus.Pages.Main;

public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
	#region Init

	#region Search

	private bool MatchesSearchQuery(PrivateChat chat)
	{
		// A chat matches if either participant's full name contains the query, ignoring case; a
		// null participant or name counts as no match.
		return chat.Recipient?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) == true ||
			   chat.Initiator?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) == true;
	}

	#endregion

	private async void DeleteChat(object? sender, EventArgs e)
	{
		// The chat comes from the sender's CommandParameter, whether a Button or a SwipeItemView,
		// with the element's BindingContext as a fallback.
		PrivateChat? chat =
			(sender as Button)?.CommandParameter as PrivateChat ??
			(sender as SwipeItemView)?.CommandParameter as PrivateChat ??
			(sender as Element)?.BindingContext as PrivateChat;

		if (chat is null) return;

		bool confirmed = await AlertModal.ShowAsync(
			this,
			"Delete chat",
			"Are you sure you want to delete this chat? This cannot be undone.",
			"Delete",
			"Cancel");

		if (!confirmed) return;

		TeldevikResult result = await _centralHub.Removal.DeletePrivateChat(chat.Id);
	}

	public async Task StartMarqueeScroll(FormattedString formatted, CancellationToken token)
	{
		await WaitForLayout(MarqueeScroll);

		// The label is hidden and parked at the right edge before its text is set, so it does not
		// flash in place while its new width is measured.
		MarqueeLabel.Opacity = 0;
		MarqueeLabel.TranslationX = MarqueeScroll.Width;
		MarqueeLabel.FormattedText = formatted;

		await WaitForLayout(MarqueeLabel);

		MarqueeLabel.Opacity = 1;
		double labelWidth = MarqueeLabel.Width;
		double scrollWidth = MarqueeScroll.Width;

		// Text that fits needs no scrolling and is shown left-aligned.
		if (labelWidth <= scrollWidth)
		{
			MarqueeLabel.TranslationX = 0;
			return;
		}

		const double speed = 50.0;
		// The duration covers the whole distance at 50 units per second: a label of 300 in a
		// scroll view of 200 gives 500 / 50 * 1000 = 10000 ms.
		uint duration = (uint)(((labelWidth + scrollWidth) / speed) * 1000);

		async Task LoopAnimation()
		{
			while (!token.IsCancellationRequested)
			{
				MarqueeLabel.TranslationX = scrollWidth;

				TaskCompletionSource<bool> tcs = new();

				MarqueeLabel.Animate("MarqueeScrollAnim",
					progress =>
					{
						if (token.IsCancellationRequested)
						{
							MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
							tcs.TrySetResult(false);
							return;
						}

						// Progress runs from 0 to 1, so the label moves from just off the right
						// edge (scrollWidth) to fully off the left edge (-labelWidth).
						MarqueeLabel.TranslationX = scrollWidth + (-labelWidth - scrollWidth) * progress;
					},
					16,
					duration,
					Easing.Linear,
					(v, c) => tcs.TrySetResult(true));

				// Each pass waits for the animation to finish or for the cancellation abort, then
				// the loop restarts from the right.
				await tcs.Task;
			}
		}

		await LoopAnimation();
	}
	#endregion
}
