/*
 * Builds one chat message bubble in code. The result is an outer grid holding a rounded gradient
 * card, and that card's inner grid carries attachment previews, the message text and a timestamp.
 * Every data-dependent part is a path binding with no explicit source, so it resolves against
 * whatever binding context the returned grid gets. Image, video, document and text-only messages
 * all share one tree and differ only through bound IsVisible flags. All three attachment previews
 * send taps to root.OnOpenAttachmentClicked, with the bound item itself as the parameter.
 */
#nullable enable
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Terminus.Pages.Chat;

public partial class ChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    private sealed partial class sm
    {
        internal ChatPage root;

        /// <summary>
        /// Each call creates an entirely new set of controls and returns the outer grid, so no
        /// control instance is shared between two returned trees.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // The bubble sits in the Auto column, so that column is only as wide as the bubble.
            // The Star column takes whatever width is left, which keeps the bubble pinned to the
            // left edge.
            var grid = new Grid
            {
                Padding = new Thickness(10.0, 8.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star))
            };

            // The diagonal runs from top-left (0,0) to bottom-right (1,1), so the card darkens
            // slightly toward its lower-right corner across three stops.
            var background = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0),
                EndPoint = new Point(1.0, 1.0)
            };
            background.GradientStops.Add(new GradientStop(Color.FromArgb("#1A1B1E"), 0f));
            background.GradientStops.Add(new GradientStop(Color.FromArgb("#18191C"), 0.5f));
            background.GradientStops.Add(new GradientStop(Color.FromArgb("#151618"), 1f));

            // MinimumWidthRequest of 120 keeps a very short message or a lone timestamp from
            // producing a sliver-thin card. The upper limit comes from the binding below.
            var border = new Border
            {
                StrokeThickness = 0.0,
                HorizontalOptions = LayoutOptions.Start,
                MinimumWidthRequest = 120.0,
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(18.0, 18.0, 18.0, 18.0)
                },
                Background = background
            };
            Grid.SetColumn(border, 0);
            // If the context has no MaxBubbleWidth, the binding leaves MaximumWidthRequest at its
            // default, which is unbounded, and long text then widens the card to the available
            // width.
            border.SetBinding(VisualElement.MaximumWidthRequestProperty, "MaxBubbleWidth");

            // All three rows are Auto, so the card's height is the sum of its visible children plus
            // the 12-unit row spacing and the vertical padding (16 + 14).
            var content = new Grid
            {
                Padding = new Thickness(18.0, 16.0, 18.0, 14.0),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 12.0
            };

            var attachments = new StackLayout { Spacing = 6.0 };
            Grid.SetRow(attachments, 0);
            // Hiding this stack with HasAttachment removes all three previews at once, whatever
            // the per-type flags below say.
            attachments.SetBinding(VisualElement.IsVisibleProperty, "HasAttachment");

            // Image attachment
            var imageFrame = new Frame
            {
                Padding = new Thickness(0.0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            };
            // Each attachment frame has its own visibility flag. Nothing in this method stops two
            // frames from showing at once if the context sets two flags true.
            imageFrame.SetBinding(VisualElement.IsVisibleProperty, "HasImageAttachment");

            // Alpha 01 out of FF makes this fill practically invisible while the grid still has a
            // background of its own.
            var imageGrid = new Grid { BackgroundColor = Color.FromArgb("#01000000") };
            var imageTap = new TapGestureRecognizer();
            imageTap.Tapped += root.OnOpenAttachmentClicked;
            // Binding CommandParameter to "." passes the whole bound item, so the Tapped handler
            // gets the message object through the event's Parameter rather than just a file name
            // or path.
            imageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            imageGrid.GestureRecognizers.Add(imageTap);

            var imageStack = new StackLayout();
            // AspectFill scales the picture to cover the full 200 by 200 square and crops whatever
            // overflows, so wide and tall images both come out square.
            var imagePreview = new Image
            {
                HeightRequest = 200.0,
                WidthRequest = 200.0,
                Aspect = Aspect.AspectFill
            };
            imagePreview.SetBinding(Image.SourceProperty, "AttachmentPreviewImage");
            imageStack.Children.Add(imagePreview);

            var imageFileName = new Label
            {
                FontSize = 12.0,
                TextColor = Color.FromArgb("#D6D6D8"),
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            // All three previews bind this same AttachmentFileNameSafe path, so the name shown
            // never depends on which attachment type is visible.
            imageFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            imageStack.Children.Add(imageFileName);

            imageGrid.Children.Add(imageStack);
            imageFrame.Content = imageGrid;
            attachments.Children.Add(imageFrame);

            // Video attachment
            var videoFrame = new Frame
            {
                Padding = new Thickness(0.0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            };
            videoFrame.SetBinding(VisualElement.IsVisibleProperty, "HasVideoAttachment");

            var videoGrid = new Grid { BackgroundColor = Color.FromArgb("#01000000") };
            var videoTap = new TapGestureRecognizer();
            videoTap.Tapped += root.OnOpenAttachmentClicked;
            videoTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            videoGrid.GestureRecognizers.Add(videoTap);

            var videoStack = new StackLayout();
            // The video preview draws no frame from the video itself. It is a black 200 by 200
            // rounded box with a fixed play icon centred on it.
            var videoBorder = new Border
            {
                StrokeThickness = 0.0,
                Background = Brush.Black,
                Stroke = Brush.Transparent,
                Padding = new Thickness(0.0),
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0)
                }
            };
            var videoPreview = new Grid
            {
                HeightRequest = 200.0,
                WidthRequest = 200.0
            };
            // At 72 units, the icon fills a little over a third of the 200-unit preview's width.
            // AspectFit keeps the whole icon visible without cropping.
            var playIcon = new Image
            {
                Source = ImageSource.FromFile("playicon.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                HeightRequest = 72.0,
                WidthRequest = 72.0
            };
            videoPreview.Children.Add(playIcon);
            videoBorder.Content = videoPreview;
            videoStack.Children.Add(videoBorder);

            var videoFileName = new Label
            {
                FontSize = 12.0,
                TextColor = Color.FromArgb("#D6D6D8"),
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            videoFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            videoStack.Children.Add(videoFileName);

            videoGrid.Children.Add(videoStack);
            videoFrame.Content = videoGrid;
            attachments.Children.Add(videoFrame);

            // Document attachment
            var documentFrame = new Frame
            {
                Padding = new Thickness(0.0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            };
            documentFrame.SetBinding(VisualElement.IsVisibleProperty, "HasDocumentAttachment");

            // The icon column is Auto and the name column is Star, so the name gets the remaining
            // width and TailTruncation cuts long names with an ellipsis instead of wrapping.
            var documentGrid = new Grid
            {
                BackgroundColor = Color.FromArgb("#01000000"),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star))
            };
            var documentTap = new TapGestureRecognizer();
            documentTap.Tapped += root.OnOpenAttachmentClicked;
            documentTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            documentGrid.GestureRecognizers.Add(documentTap);

            var documentIcon = new Image
            {
                Source = ImageSource.FromFile("document.png"),
                HeightRequest = 40.0,
                WidthRequest = 40.0,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(documentIcon, 0);
            documentGrid.Children.Add(documentIcon);

            var documentFileName = new Label
            {
                FontSize = 12.0,
                TextColor = Color.FromArgb("#D6D6D8"),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center
            };
            // Column 1 places the name beside the icon, and VerticalTextAlignment centres it
            // against the 40-unit icon height.
            Grid.SetColumn(documentFileName, 1);
            documentFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            documentGrid.Children.Add(documentFileName);

            documentFrame.Content = documentGrid;
            attachments.Children.Add(documentFrame);

            content.Children.Add(attachments);

            // Message text
            var messageLabel = new Label
            {
                FontSize = 16.0,
                TextColor = Color.FromArgb("#F2F2F3"),
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(messageLabel, 1);
            // The text binds Message, while HasMessage alone decides whether the label is shown.
            // An attachment-only message can therefore hide it.
            messageLabel.SetBinding(Label.TextProperty, "Message");
            messageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");
            content.Children.Add(messageLabel);

            // Timestamp
            var timeLabel = new Label
            {
                FontSize = 8.0,
                TextColor = Color.FromArgb("#7B7D82"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End
            };
            // Row 2 puts the timestamp below the attachment and text rows, 12 units lower because of
            // RowSpacing, in small grey 8-point text.
            Grid.SetRow(timeLabel, 2);
            timeLabel.SetBinding(Label.TextProperty, "DisplayDateTime");
            content.Children.Add(timeLabel);

            // The pieces are nested only at the end: content grid into card, card into outer grid.
            // The outer grid is the single root handed back.
            border.Content = content;
            grid.Children.Add(border);
            return grid;
        }
    }
}
