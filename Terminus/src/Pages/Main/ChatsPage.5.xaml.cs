/*
 * Shows the signed-in account's chats as a list split into one pending chat and everything else.
 * The pending chat is the first container with no initiator whose receiver is the current account.
 * Data loads from ChatHub whenever the page appears and again on each chat or pending-chat change
 * event. The handlers for those events are attached in OnAppearing and detached in OnDisappearing.
 * CreateChatRowTemplate builds each list row in code, taking converters from page or application
 * resources, and tapping a row sends the main shell to the conversation for that row's chat.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Terminus.DAL.Models;
using Terminus.Helpers;
using Terminus.Pages.Chat;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Keyed chat containers from the last load; the whole dictionary is replaced on every LoadData
    /// call.
    /// </summary>
    private ReadOnlyDictionary<string, ChatsContainer> _chats;

	private IEnumerable<KeyValuePair<string, ChatsContainer>> _others;
	public IEnumerable<KeyValuePair<string, ChatsContainer>> Others {
		get => _others;
		set {
			// Compares references, so the fresh query that LoadData assigns always raises
			// PropertyChanged, even when it yields the same chats.
			if (_others == value) return;
			_others = value;
			OnPropertyChanged();
		}
	}

	private ChatsContainer _pending;
	public ChatsContainer Pending {
		get => _pending;
		set {
			// Skips the notification only when old and new are both non-null and Equal; any
			// assignment involving null, including null to null, still notifies.
			if (_pending != null && value != null && _pending.Equals(value)) return;
			_pending = value;
			OnPropertyChanged();
		}
	}

	public ChatsPage()
    {
        InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		// Subscribed here and removed in OnDisappearing, so a page that appears several times
		// keeps one handler per event instead of stacking them.
		ChatHub.Current.OnChatChanged += ChatChangeHandler;
		ChatHub.Current.OnPendingChatsChanged += PendingChatsChangeHandler;

		// The continuation runs only if loading faults and may run off the UI thread, so the alert
		// goes through the dispatcher; it shows the innermost exception's message.
		_ = LoadData().ContinueWith(t => Dispatcher.Dispatch(() => DisplayAlert("Error", t.Exception!.GetBaseException().Message, "OK")), TaskContinuationOptions.OnlyOnFaulted);
    }

	private async Task LoadData()
	{
		_chats = await ChatHub.GetAllChatsContainers(Preferences.Settings!.Account!.Id);
		// Takes the first match only; if several containers qualify, the rest end up in Others.
		ChatsContainer pending = _chats.Values.FirstOrDefault(x => x.Initiator == null && x.Receiver?.Id == Preferences.Settings!.Account!.Id);
		Pending = pending;
		// Where is lazy and reads _pending each time Others is enumerated, so it excludes
		// whichever pending container is current at enumeration time.
		Others = _chats.Where(x => x.Value != _pending);
	}

    protected override bool OnBackButtonPressed()
    {
		if (Pending != null)
		{
			return false;
		}
        return base.OnBackButtonPressed();
    }

	protected override void OnDisappearing()
	{
		base.OnDisappearing();

		ChatHub.Current.OnChatChanged -= ChatChangeHandler;
		ChatHub.Current.OnPendingChatsChanged -= PendingChatsChangeHandler;
	}

    private void ChatChangeHandler(object sender, EventArgs e)
    {
		_ = LoadData().ConfigureAwait(false);
    }

	private async void PendingChatsChangeHandler() => await LoadData();

	Microsoft.UI.Xaml.Data.CollectionViewSource source;
    public void OnChatFilter(SearchBar sender, FilterPredicateEventArgs args)
    {
    }

    public event EventHandler Exit;
    private async void Refresh(object sender, EventArgs e)
    {
		// Exit is raised only when the refresh container is not currently refreshing.
		if (refreshContainer.IsRefreshing == false)
		{
			Exit.Invoke(null, null);
		}
    }

	public void OnChatTapped(object sender, TappedEventArgs e)
	{
		Window? window = App.Current!.Windows.FirstOrDefault(x => x.Page is MainShell);
		// Does nothing if no open window hosts a MainShell.
		if (window?.Page is not MainShell shell) return;
		// e.Parameter is the row's binding context, passed through the CommandParameter binding to
		// "." in the row template, and is cast to Chat here.
		shell.GoToAsync<ConversationPage, Chat>((Chat) e.Parameter);
	}

    private void OnRowLoaded(object sender, EventArgs e)
    {
        // Tags each row grid with the semantic hint "ChatRow" once it has loaded.
        if (sender is Grid grid) 
			SemanticProperties.SetHint(grid, "ChatRow");
    }

	/// <summary>
	/// Each row is an outer border whose 1.3 padding shows its background as a thin rim, an inner
	/// dark border that takes taps, and a three-column grid of avatar, name over status, and time.
	/// </summary>
	private DataTemplate CreateChatRowTemplate() => new DataTemplate(() =>
	{
		var avatar = new Image { Aspect = Aspect.AspectFill };
		avatar.SetBinding(Image.SourceProperty, new Binding("Initiator.Avatar", converter: FindConverter("AvatarImageConverter")));

		// CornerRadius 26 is half the 52 size, so the clipped frame draws the avatar as a circle.
		var avatarFrame = new Frame
		{
			WidthRequest = 52,
			HeightRequest = 52,
			CornerRadius = 26,
			Padding = new Thickness(0),
			HasShadow = false,
			BorderColor = Colors.Transparent,
			BackgroundColor = Colors.Transparent,
			IsClippedToBounds = true,
			Content = avatar
		};
		AbsoluteLayout.SetLayoutFlags(avatarFrame, AbsoluteLayoutFlags.All);
		AbsoluteLayout.SetLayoutBounds(avatarFrame, new Rect(0.5, 0.5, 52, 52));

		var avatarLayout = new AbsoluteLayout { WidthRequest = 52, HeightRequest = 52 };
		avatarLayout.Children.Add(avatarFrame);
		Grid.SetRowSpan(avatarLayout, 2);
		Grid.SetColumn(avatarLayout, 0);

		var nameLabel = new Label
		{
			FontSize = 16,
			TextColor = Colors.White,
			LineBreakMode = LineBreakMode.TailTruncation,
			MaxLines = 1
		};
		nameLabel.SetBinding(Label.TextProperty, "Initiator.FullName");
		Grid.SetRow(nameLabel, 0);
		Grid.SetColumn(nameLabel, 1);

		// The status text comes from triggers on ChatStatus: fixed strings for Pending, Rejected
		// and Closed, and for Accepted a binding to the last message text.
		var statusLabel = new Label
		{
			FontSize = 13,
			TextColor = Color.FromArgb("#E6E6E6"),
			LineBreakMode = LineBreakMode.TailTruncation,
			MaxLines = 1,
			Triggers =
			{
				StatusTrigger("Pending", "Pending..."),
				StatusTrigger("Rejected", "Rejected"),
				StatusTrigger("Accepted", new Binding("LastMessage.Message")),
				StatusTrigger("Closed", "Closed")
			}
		};
		Grid.SetRow(statusLabel, 1);
		Grid.SetColumn(statusLabel, 1);

		var timeLabel = new Label
		{
			FontSize = 12,
			TextColor = Color.FromArgb("#D7D8DB"),
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.End
		};
		timeLabel.SetBinding(Label.TextProperty, new Binding("DisplayTimestamp", converter: FindConverter("UtcToLocalTimeConverter")));
		Grid.SetRow(timeLabel, 0);
		Grid.SetColumn(timeLabel, 2);
		Grid.SetRowSpan(timeLabel, 2);

		var rowRoot = new Grid
		{
			StyleId = "RowRoot",
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			},
			ColumnSpacing = 12,
			RowSpacing = 4
		};
		rowRoot.Loaded += OnRowLoaded;
		rowRoot.Children.Add(avatarLayout);
		rowRoot.Children.Add(nameLabel);
		rowRoot.Children.Add(statusLabel);
		rowRoot.Children.Add(timeLabel);

		var tap = new TapGestureRecognizer();
		tap.Tapped += OnChatTapped;
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

		var innerBorder = new Border
		{
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11) },
			Padding = new Thickness(14, 12),
			Background = RowGradient(("#0D0E10", 0f), ("#101114", 0.55f), ("#13151A", 1f)),
			Content = rowRoot
		};
		innerBorder.GestureRecognizers.Add(tap);

		// The rim background switches on UpdatedChat: a blue gradient for "True" and a grey one
		// for "False".
		return new Border
		{
			Padding = new Thickness(1.3),
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
			Margin = new Thickness(0, 5),
			Triggers =
			{
				UpdatedTrigger("True", RowGradient(("#00B7FF", 0f), ("#2F6BFF", 0.5f), ("#00B7FF", 1f))),
				UpdatedTrigger("False", RowGradient(("#1A1919", 0f), ("#3A3D42", 0.3f), ("#4A4D52", 1f)))
			},
			Content = innerBorder
		};
	});

	/// <summary>
	/// Looks in page resources first, then application resources; the application indexer throws if
	/// neither has the key, and the cast throws if the resource is not a converter.
	/// </summary>
	private IValueConverter FindConverter(string key) =>
		(IValueConverter)(Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key]);

	private static LinearGradientBrush RowGradient(params (string Color, float Offset)[] stops)
	{
		// Running from (0,0) to (1,1) makes the gradient go diagonally from top-left to
		// bottom-right; stops are added in the given order, with offsets from 0 to 1.
		var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
		foreach (var stop in stops)
			brush.GradientStops.Add(new GradientStop(Color.FromArgb(stop.Color), stop.Offset));
		return brush;
	}

	/// <summary>
	/// Compares the bound UpdatedChat value with the string given, such as "True".
	/// </summary>
	private static DataTrigger UpdatedTrigger(string value, Brush background) => new DataTrigger(typeof(Border))
	{
		Binding = new Binding("UpdatedChat"),
		Value = value,
		Setters = { new Setter { Property = VisualElement.BackgroundProperty, Value = background } }
	};

	private static DataTrigger StatusTrigger(string status, object text) => new DataTrigger(typeof(Label))
	{
		Binding = new Binding("ChatStatus"),
		Value = status,
		Setters = { new Setter { Property = Label.TextProperty, Value = text } }
	};
}
