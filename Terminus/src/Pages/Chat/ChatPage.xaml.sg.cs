/*
 * Builds one chat message row in code: a SwipeView whose right-hand item deletes the message,
 * wrapping a row grid that holds the message bubble and a status line. Every string binding
 * resolves against the row's BindingContext, the message item, so the same tree works for any
 * message. Swipe-delete, row-loaded and attachment-tap events all go to handlers on root, and each
 * handler receives the item through a "." binding where one is set. LoadDataTemplate assembles the
 * tree top-down, and the three helpers build the pieces shared by the image, video and document
 * previews.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
namespace Terminus.Pages.Chat;
public partial class ChatPage : global::Microsoft.Maui.Controls.ContentPage, global::Microsoft.Maui.Controls.IQueryAttributable, global::System.ComponentModel.INotifyPropertyChanged
{
	private sealed partial class sl
	{
		internal ChatPage root;

		/// <summary>
		/// Each call builds a fresh tree with its own name scope, so rows never share controls and
		/// the name RowRoot can be registered once per row without clashing.
		/// </summary>
		internal object LoadDataTemplate()
		{
			var swipeView = new SwipeView();
			var nameScope = new NameScope();
			NameScope.SetNameScope(swipeView, nameScope);

			// Reveal mode leaves the trash item showing after the swipe, so the delete only
			// happens when the revealed item itself is invoked.
			var deleteItems = new SwipeItems { Mode = SwipeMode.Reveal };
			var deleteItem = new SwipeItemView();
			deleteItem.Invoked += root.OnSwipeDelete;
			// Binding "." passes the whole message item as the command parameter, which tells
			// OnSwipeDelete which message the row belongs to.
			deleteItem.SetBinding(SwipeItemView.CommandParameterProperty, ".");
			// The clip rectangle matches the 48 by 48 request, so the 10-unit corner radius rounds
			// the visible edges of the square.
			var deleteGrid = new Grid
			{
				WidthRequest = 48,
				HeightRequest = 48,
				Margin = new Thickness(3, 8, 3, 8),
				BackgroundColor = Colors.Transparent,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Clip = new RoundRectangleGeometry { CornerRadius = new CornerRadius(10), Rect = new Rect(0, 0, 48, 48) },
			};
			var deleteIcon = new Image
			{
				Source = ImageSource.FromFile("trash.png"),
				WidthRequest = 24,
				HeightRequest = 24,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				InputTransparent = true,
			};
			deleteGrid.Children.Add(deleteIcon);
			deleteItem.Content = deleteGrid;
			deleteItems.Add(deleteItem);
			swipeView.RightItems = deleteItems;

			var rowRoot = new Grid
			{
				Padding = new Thickness(10, 8),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
			};
			((INameScope)nameScope).RegisterName("RowRoot", rowRoot);
			// A new Grid has no StyleId yet, so it falls back to the same name that was registered
			// in the scope.
			if (rowRoot.StyleId == null)
			{
				rowRoot.StyleId = "RowRoot";
			}
			rowRoot.Loaded += root.OnRowLoaded;

			var rowStack = new VerticalStackLayout
			{
				HorizontalOptions = LayoutOptions.End,
				Spacing = 4,
			};
			// Column 1 is Auto-sized and column 0 is Star, so the star column takes the spare
			// width and pushes the bubble and status line to the right edge.
			Grid.SetColumn(rowStack, 1);

			var bubble = new Border
			{
				StrokeThickness = 0,
				HorizontalOptions = LayoutOptions.End,
				MinimumWidthRequest = 120,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18, 18, 18, 18) },
			};
			// The item's MaxBubbleWidth caps the bubble's width and MinimumWidthRequest keeps it
			// at least 120 wide; the text label word-wraps inside those limits.
			bubble.SetBinding(VisualElement.MaximumWidthRequestProperty, "MaxBubbleWidth");
			// Running from (0,0) to (1,1) makes a diagonal gradient from the top-left corner to
			// the bottom-right, with three stops darkening along the way.
			var bubbleBrush = new LinearGradientBrush
			{
				StartPoint = new Point(0, 0),
				EndPoint = new Point(1, 1),
			};
			bubbleBrush.GradientStops.Add(new GradientStop { Color = Color.FromArgb("#1A1B1E"), Offset = 0f });
			bubbleBrush.GradientStops.Add(new GradientStop { Color = Color.FromArgb("#18191C"), Offset = 0.5f });
			bubbleBrush.GradientStops.Add(new GradientStop { Color = Color.FromArgb("#151618"), Offset = 1f });
			bubble.Background = bubbleBrush;

			var bubbleGrid = new Grid
			{
				Padding = new Thickness(18, 16, 18, 14),
				RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
				RowSpacing = 12,
			};

			var attachmentsStack = new StackLayout { Spacing = 6 };
			Grid.SetRow(attachmentsStack, 0);
			// HasAttachment hides the whole attachments area at once; inside it, each preview
			// frame also checks its own type flag.
			attachmentsStack.SetBinding(VisualElement.IsVisibleProperty, "HasAttachment");

			// Image attachment
			var imageFrame = CreateAttachmentFrame("HasImageAttachment");
			var imageGrid = CreateAttachmentTapGrid();
			var imageStack = new StackLayout();
			var previewImage = new Image
			{
				HeightRequest = 200,
				WidthRequest = 200,
				Aspect = Aspect.AspectFill,
			};
			previewImage.SetBinding(Image.SourceProperty, "AttachmentPreviewImage");
			imageStack.Children.Add(previewImage);
			imageStack.Children.Add(CreateFileNameLabel());
			imageGrid.Children.Add(imageStack);
			imageFrame.Content = imageGrid;
			attachmentsStack.Children.Add(imageFrame);

			// Video attachment
			var videoFrame = CreateAttachmentFrame("HasVideoAttachment");
			var videoGrid = CreateAttachmentTapGrid();
			var videoStack = new StackLayout();
			var videoBorder = new Border
			{
				StrokeThickness = 0,
				Background = Brush.Black,
				Stroke = Brush.Transparent,
				Padding = new Thickness(0),
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10, 10, 10, 10) },
			};
			var videoPreviewGrid = new Grid
			{
				HeightRequest = 200,
				WidthRequest = 200,
			};
			var playIcon = new Image
			{
				Source = ImageSource.FromFile("playicon.png"),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Aspect = Aspect.AspectFit,
				HeightRequest = 72,
				WidthRequest = 72,
			};
			videoPreviewGrid.Children.Add(playIcon);
			videoBorder.Content = videoPreviewGrid;
			videoStack.Children.Add(videoBorder);
			videoStack.Children.Add(CreateFileNameLabel());
			videoGrid.Children.Add(videoStack);
			videoFrame.Content = videoGrid;
			attachmentsStack.Children.Add(videoFrame);

			// Document attachment
			var documentFrame = CreateAttachmentFrame("HasDocumentAttachment");
			var documentGrid = CreateAttachmentTapGrid();
			// The Auto column fits the 40-wide icon, and the Star column gives the file name all
			// the remaining width before it truncates.
			documentGrid.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star));
			var documentIcon = new Image
			{
				Source = ImageSource.FromFile("document.png"),
				HeightRequest = 40,
				WidthRequest = 40,
				Margin = new Thickness(0, 0, 8, 0),
			};
			Grid.SetColumn(documentIcon, 0);
			documentGrid.Children.Add(documentIcon);
			var documentLabel = CreateFileNameLabel();
			// The helper's 6-unit top margin suits a label stacked under a preview. Here the label
			// sits beside the icon, so it is reset to zero and centred vertically instead.
			documentLabel.Margin = new Thickness(0);
			documentLabel.VerticalTextAlignment = TextAlignment.Center;
			Grid.SetColumn(documentLabel, 1);
			documentGrid.Children.Add(documentLabel);
			documentFrame.Content = documentGrid;
			attachmentsStack.Children.Add(documentFrame);

			bubbleGrid.Children.Add(attachmentsStack);

			var messageLabel = new Label
			{
				FontSize = 16,
				TextColor = Color.FromArgb("#F2F2F3"),
				LineBreakMode = LineBreakMode.WordWrap,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Start,
			};
			Grid.SetRow(messageLabel, 0);
			messageLabel.SetBinding(Label.TextProperty, "Message");
			messageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");
			bubbleGrid.Children.Add(messageLabel);

			var dateLabel = new Label
			{
				FontSize = 8,
				TextColor = Color.FromArgb("#7B7D82"),
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
			};
			// The date sits in row 1, under whichever content row 0 is showing; RowSpacing of 12
			// keeps them apart.
			Grid.SetRow(dateLabel, 1);
			dateLabel.SetBinding(Label.TextProperty, "DisplayDateTime");
			bubbleGrid.Children.Add(dateLabel);

			bubble.Content = bubbleGrid;
			rowStack.Children.Add(bubble);

			var statusStack = new HorizontalStackLayout
			{
				Spacing = 4,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(6, 0, 6, 0),
			};
			// The whole status line disappears when HasStatusText is false, taking the spinner
			// with it.
			statusStack.SetBinding(VisualElement.IsVisibleProperty, "HasStatusText");
			var loader = new ActivityIndicator
			{
				WidthRequest = 10,
				HeightRequest = 10,
				VerticalOptions = LayoutOptions.Center,
			};
			loader.SetBinding(ActivityIndicator.IsRunningProperty, "IsLoaderVisible");
			// The spinner's IsVisible is bound along with IsRunning, so it takes no space beside
			// the status text while idle.
			loader.SetBinding(VisualElement.IsVisibleProperty, "IsLoaderVisible");
			statusStack.Children.Add(loader);
			var statusLabel = new Label
			{
				FontSize = 9,
				TextColor = Color.FromArgb("#6D7076"),
				VerticalOptions = LayoutOptions.Center,
			};
			statusLabel.SetBinding(Label.TextProperty, "StatusText");
			statusStack.Children.Add(statusLabel);
			rowStack.Children.Add(statusStack);

			rowRoot.Children.Add(rowStack);
			swipeView.Content = rowRoot;
			return swipeView;
		}

		/// <summary>
		/// Static helper that produces one borderless, shadowless container per attachment type.
		/// Its visibility is bound to the property named by visibilityPath, for example
		/// "HasVideoAttachment".
		/// </summary>
		private static Frame CreateAttachmentFrame(string visibilityPath)
		{
			var frame = new Frame
			{
				Padding = new Thickness(0),
				HasShadow = false,
				BackgroundColor = Colors.Transparent,
				BorderColor = Colors.Transparent,
				Margin = new Thickness(0, 0, 0, 4),
			};
			frame.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
			return frame;
		}

		private Grid CreateAttachmentTapGrid()
		{
			// The fill is almost fully transparent, so the grid still has a painted background
			// across its whole area while looking invisible.
			var grid = new Grid { BackgroundColor = Color.FromArgb("#01000000") };
			var tap = new TapGestureRecognizer();
			tap.Tapped += root.OnOpenAttachmentClicked;
			// As with the swipe item, the message item goes to OnOpenAttachmentClicked as the
			// parameter, and the handler opens the attachment from it.
			tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
			grid.GestureRecognizers.Add(tap);
			return grid;
		}

		private static Label CreateFileNameLabel()
		{
			// Tail truncation keeps long file names on one line, ending in an ellipsis, so the
			// label never widens the preview.
			var label = new Label
			{
				FontSize = 12,
				TextColor = Color.FromArgb("#D6D6D8"),
				LineBreakMode = LineBreakMode.TailTruncation,
				Margin = new Thickness(0, 6, 0, 0),
			};
			label.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
			return label;
		}
	}
}
