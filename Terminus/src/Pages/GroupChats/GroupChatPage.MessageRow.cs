/*
 * Builds, in code, the visual tree for one group chat message row and returns it as a new
 * SwipeView each time it is called. Every displayed value comes from a binding path resolved
 * against the row's binding context, so the same tree serves any message. Taps on attachments, the
 * swipe delete action and the row's Loaded event all go to handlers on root, and the tapped and
 * delete items pass the bound item itself as their parameter. The tree runs SwipeView, row grid,
 * bubble column, then bubble and status row.
 */
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    private sealed partial class MessageRowTemplate
    {
        // The page whose handlers the row's taps, swipe and Loaded event go to.
        internal GroupChatPage root;

        /// <summary>
        /// Every control is created fresh on each call, so no view instance is shared between rows;
        /// a view can have only one parent, and sharing one would move it between rows.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Declared once and captured by the local label factory, so all three attachment kinds
            // show their file names in the same color.
            var fileNameColor = Color.FromArgb("#D6D6D8");

            // Gives each attachment kind its own file name label bound to AttachmentFileNameSafe;
            // tail truncation keeps long names on one line with an ellipsis.
            Label CreateFileNameLabel()
            {
                var label = new Label
                {
                    FontSize = 12.0,
                    TextColor = fileNameColor,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                label.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
                return label;
            }

            // Wraps a tap area in a borderless, padless frame whose visibility follows the given
            // boolean path, so all three attachment kinds share the same tap handling and layout.
            Frame CreateAttachmentFrame(string visibilityPath, Grid tapArea)
            {
                // The ints are on a 0 to 255 scale, so alpha 1 is almost invisible but still a
                // non-null background, which lets the whole grid take pointer input rather than
                // only its drawn children.
                tapArea.BackgroundColor = Color.FromRgba(0, 0, 0, 1);
                var tap = new TapGestureRecognizer();
                tap.Tapped += root.OnAttachmentTapped;
                // Binding to "." passes the row's bound item as the tap parameter, so the handler
                // can tell which message was tapped.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                tapArea.GestureRecognizers.Add(tap);

                var frame = new Frame
                {
                    Padding = new Thickness(0.0),
                    HasShadow = false,
                    BackgroundColor = Colors.Transparent,
                    BorderColor = Colors.Transparent,
                    Margin = new Thickness(0.0, 0.0, 0.0, 4.0),
                    Content = tapArea
                };
                // All three frames exist in every row, and only their bound flags decide which
                // ones show.
                frame.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
                return frame;
            }

            // Swipe-to-delete action
            var deleteIcon = new Image
            {
                Source = ImageSource.FromFile("trash.png"),
                WidthRequest = 24.0,
                HeightRequest = 24.0,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            // The clip rectangle matches the 48 by 48 request, so the 10 unit corner radius rounds
            // exactly the grid's own edges.
            var deleteGrid = new Grid
            {
                WidthRequest = 48.0,
                HeightRequest = 48.0,
                Margin = new Thickness(3.0, 8.0, 3.0, 8.0),
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Clip = new RoundRectangleGeometry
                {
                    CornerRadius = new CornerRadius(10.0),
                    Rect = new Rect(0.0, 0.0, 48.0, 48.0)
                }
            };
            deleteGrid.Children.Add(deleteIcon);

            var deleteItem = new SwipeItemView { Content = deleteGrid };
            deleteItem.Invoked += root.OnSwipeDelete;
            // As with attachment taps, the parameter is the row's bound item, so the delete
            // handler receives the message to remove.
            deleteItem.SetBinding(SwipeItemView.CommandParameterProperty, ".");

            // In Reveal mode a swipe opens the item and leaves it showing; deletion waits for an
            // explicit tap on it.
            var swipeItems = new SwipeItems { Mode = SwipeMode.Reveal };
            swipeItems.Add(deleteItem);

            // Image attachment
            var previewImage = new Image
            {
                HeightRequest = 200.0,
                WidthRequest = 200.0,
                Aspect = Aspect.AspectFill
            };
            // A fixed 200 by 200 box with AspectFill crops the preview to a square instead of
            // letterboxing it.
            previewImage.SetBinding(Image.SourceProperty, "AttachmentPreviewImage");
            var imageFileName = CreateFileNameLabel();
            imageFileName.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            var imageStack = new StackLayout();
            imageStack.Children.Add(previewImage);
            imageStack.Children.Add(imageFileName);
            var imageTapArea = new Grid();
            imageTapArea.Children.Add(imageStack);
            var imageFrame = CreateAttachmentFrame("HasImageAttachment", imageTapArea);

            // Video attachment
            var playIcon = new Image
            {
                Source = ImageSource.FromFile("playicon.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                HeightRequest = 72.0,
                WidthRequest = 72.0
            };
            // No player is built into the row: a play icon sits centered on a black rounded
            // square, and opening the video is left to the shared attachment tap handler.
            var videoSurface = new Grid
            {
                HeightRequest = 200.0,
                WidthRequest = 200.0
            };
            videoSurface.Children.Add(playIcon);
            var videoBorder = new Border
            {
                StrokeThickness = 0.0,
                Background = Brush.Black,
                Stroke = Brush.Transparent,
                Padding = new Thickness(0.0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10.0) },
                Content = videoSurface
            };
            var videoFileName = CreateFileNameLabel();
            videoFileName.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            var videoStack = new StackLayout();
            videoStack.Children.Add(videoBorder);
            videoStack.Children.Add(videoFileName);
            var videoTapArea = new Grid();
            videoTapArea.Children.Add(videoStack);
            var videoFrame = CreateAttachmentFrame("HasVideoAttachment", videoTapArea);

            // Document attachment
            var documentTapArea = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star))
            };
            var documentIcon = new Image
            {
                Source = ImageSource.FromFile("document.png"),
                HeightRequest = 40.0,
                WidthRequest = 40.0,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(documentIcon, 0);
            documentTapArea.Children.Add(documentIcon);
            var documentFileName = CreateFileNameLabel();
            documentFileName.VerticalTextAlignment = TextAlignment.Center;
            Grid.SetColumn(documentFileName, 1);
            documentTapArea.Children.Add(documentFileName);
            var documentFrame = CreateAttachmentFrame("HasDocumentAttachment", documentTapArea);

            var attachmentStack = new StackLayout { Spacing = 6.0 };
            Grid.SetRow(attachmentStack, 0);
            // This flag hides the whole attachment area at once, whatever the per-kind flags say,
            // so a row without attachments adds no empty space.
            attachmentStack.SetBinding(VisualElement.IsVisibleProperty, "HasAttachment");
            attachmentStack.Children.Add(imageFrame);
            attachmentStack.Children.Add(videoFrame);
            attachmentStack.Children.Add(documentFrame);

            // Message text and time
            var messageLabel = new Label
            {
                FontSize = 15.0,
                TextColor = Color.FromArgb("#F2F2F3"),
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(messageLabel, 0);
            messageLabel.SetBinding(Label.TextProperty, "Message");
            // A message can be only an attachment; hiding the label then keeps an empty text line
            // out of the bubble.
            messageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");

            var timeLabel = new Label
            {
                FontSize = 8.0,
                TextColor = Color.FromArgb("#7B7D82"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End
            };
            Grid.SetRow(timeLabel, 1);
            timeLabel.SetBinding(Label.TextProperty, "DisplayDateTime");

            // Two auto rows: row 0 holds the content, and row 1 holds the time, 12 units below it.
            var bubbleGrid = new Grid
            {
                Padding = new Thickness(18.0, 16.0, 18.0, 14.0),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 12.0
            };
            var contentStack = new VerticalStackLayout();
            contentStack.Children.Add(attachmentStack);
            contentStack.Children.Add(messageLabel);
            Grid.SetRow(contentStack, 0);
            bubbleGrid.Children.Add(contentStack);
            bubbleGrid.Children.Add(timeLabel);

            // The minimum width keeps a short message bubble from collapsing around a tiny time
            // label. The gradient runs top left to bottom right through three close dark shades.
            var bubble = new Border
            {
                StrokeThickness = 0.0,
                HorizontalOptions = LayoutOptions.End,
                MinimumWidthRequest = 120.0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18.0) },
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0.0, 0.0),
                    EndPoint = new Point(1.0, 1.0),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb("#1A1B1E"), 0f),
                        new GradientStop(Color.FromArgb("#18191C"), 0.5f),
                        new GradientStop(Color.FromArgb("#151618"), 1f)
                    }
                },
                Content = bubbleGrid
            };
            // The maximum width comes from the bound item, so long text wraps inside the bubble
            // instead of stretching it across the row.
            bubble.SetBinding(VisualElement.MaximumWidthRequestProperty, "MaxBubbleWidth");

            // Delivery status
            var loader = new ActivityIndicator
            {
                WidthRequest = 10.0,
                HeightRequest = 10.0,
                VerticalOptions = LayoutOptions.Center
            };
            // IsRunning and IsVisible share one flag, so a hidden spinner also stops animating.
            loader.SetBinding(ActivityIndicator.IsRunningProperty, "IsLoaderVisible");
            loader.SetBinding(VisualElement.IsVisibleProperty, "IsLoaderVisible");

            var statusLabel = new Label
            {
                FontSize = 9.0,
                TextColor = Color.FromArgb("#6D7076"),
                VerticalOptions = LayoutOptions.Center
            };
            statusLabel.SetBinding(Label.TextProperty, "StatusText");

            var statusRow = new HorizontalStackLayout
            {
                Spacing = 4.0,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
            };
            // The whole status row depends on HasStatusText. The spinner inside it also needs
            // IsLoaderVisible, so it shows only when both are true.
            statusRow.SetBinding(VisualElement.IsVisibleProperty, "HasStatusText");
            statusRow.Children.Add(loader);
            statusRow.Children.Add(statusLabel);

            var bubbleColumn = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 4.0
            };
            Grid.SetColumn(bubbleColumn, 1);
            bubbleColumn.Children.Add(bubble);
            bubbleColumn.Children.Add(statusRow);

            // Column 0 is an empty star column that takes the leftover width, pushing the
            // auto-sized bubble column in column 1 to the right edge.
            var rowRoot = new Grid
            {
                Padding = new Thickness(10.0, 8.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto))
            };
            // Hooked on the inner grid, not the SwipeView, so the handler's sender is the row
            // grid.
            rowRoot.Loaded += root.OnRowLoaded;
            rowRoot.Children.Add(bubbleColumn);

            var swipeView = new SwipeView
            {
                RightItems = swipeItems,
                Content = rowRoot
            };

            // Each row gets its own name scope, so the name "RowRoot" stays unique within one
            // row's tree even though every row registers it.
            var nameScope = new NameScope();
            NameScope.SetNameScope(swipeView, nameScope);
            ((INameScope)nameScope).RegisterName("RowRoot", rowRoot);
            // An existing StyleId is left in place, and only an unset one is filled with the same
            // name.
            if (rowRoot.StyleId == null)
            {
                rowRoot.StyleId = "RowRoot";
            }

            // The SwipeView is the template root, and its delete item sits in RightItems, which is
            // shown from the right edge.
            return swipeView;
        }
    }
}
