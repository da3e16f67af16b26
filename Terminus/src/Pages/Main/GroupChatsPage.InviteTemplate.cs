/*
 * Builds, in code, the item template for pending group-chat invitations and finds the button style
 * it uses. CreatePendingInviteTemplate returns a DataTemplate whose factory assembles one card: a
 * gradient outer border around an inner border, which holds a four-column grid with an avatar, the
 * bound chat name, a fixed status line, and Accept and Reject buttons. Each card binds to its
 * item's ChatName and Id, and the buttons send clicks to the page's AcceptChatInvite and
 * RejectChatInvite handlers. FindStyle looks up the shared button style in the page's resources
 * first, then in the application's.
 */
using System.Net.Http;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Terminus.Helpers;
using Terminus.ResourcesLogic;

namespace Terminus.Pages.Main
{
    [StaticPage]
    public partial class GroupChatsPage : ContentPage
    {
        private DataTemplate CreatePendingInviteTemplate()
        {
            // The lambda runs once for each card created, so every card gets its own views and its
            // own Clicked subscriptions, and its bindings resolve against that card's
            // BindingContext.
            return new DataTemplate(() =>
            {
                // The 1.3 padding leaves a thin band where this diagonal gradient shows around the
                // inner border, which draws a gradient rim instead of a stroke; both borders use
                // corner radius 12, so the rim follows the same curve.
                var outerBorder = new Border
                {
                    Padding = new Thickness(1.3),
                    StrokeThickness = 0,
                    Margin = new Thickness(0, 0, 0, 5),
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12, 12, 12, 12) },
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 1),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb("#1A1919"), 0f),
                            new GradientStop(Color.FromArgb("#3A3D42"), 0.3f),
                            new GradientStop(Color.FromArgb("#4A4D52"), 1f)
                        }
                    }
                };

                var innerBorder = new Border
                {
                    Stroke = new SolidColorBrush(Color.FromArgb("#4A4D52")),
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12, 12, 12, 12) },
                    Padding = new Thickness(14, 12),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 1),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb("#0D0E10"), 0f),
                            new GradientStop(Color.FromArgb("#101114"), 0.55f),
                            new GradientStop(Color.FromArgb("#13151A"), 1f)
                        }
                    }
                };

                // Column 1 is the only star column, so it gets whatever width the avatar and the
                // two auto-sized buttons leave; a long chat name is cut off there rather than
                // pushing the buttons off the card.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 12,
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    RowSpacing = 4
                };

                // A corner radius of 26 is half of the 52 by 52 size, so the frame is a circle;
                // clipping to bounds with AspectFill crops the image to that circle without
                // stretching it.
                var avatarFrame = new Frame
                {
                    WidthRequest = 52,
                    HeightRequest = 52,
                    CornerRadius = 26f,
                    Padding = new Thickness(0),
                    HasShadow = false,
                    BorderColor = Colors.Transparent,
                    BackgroundColor = Colors.Transparent,
                    IsClippedToBounds = true,
                    Content = new Image
                    {
                        Source = ImageSource.FromFile("person.png"),
                        Aspect = Aspect.AspectFill
                    }
                };
                // Spanning both rows keeps the avatar, like the two buttons, level with both the
                // name line and the status line, not with row 0 alone.
                Grid.SetRowSpan(avatarFrame, 2);
                Grid.SetColumn(avatarFrame, 0);
                grid.Children.Add(avatarFrame);

                var chatNameLabel = new Label
                {
                    FontSize = 16,
                    TextColor = Colors.White,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                Grid.SetRow(chatNameLabel, 0);
                Grid.SetColumn(chatNameLabel, 1);
                // MaxLines 1 with tail truncation keeps the bound chat name to one line ending in
                // an ellipsis.
                chatNameLabel.SetBinding(Label.TextProperty, "ChatName");
                grid.Children.Add(chatNameLabel);

                var statusLabel = new Label
                {
                    Text = "Pending...",
                    FontSize = 13,
                    TextColor = Color.FromArgb("#A0A3AA"),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetRow(statusLabel, 1);
                Grid.SetColumn(statusLabel, 1);
                grid.Children.Add(statusLabel);

                var acceptButton = new Button
                {
                    Text = "Accept",
                    Style = FindStyle("ChatActionButtonStyle"),
                    BackgroundColor = Color.FromArgb("#1F6FEB"),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(acceptButton, 2);
                Grid.SetColumn(acceptButton, 2);
                // The Id bound into CommandParameter gives the handler, which receives this button
                // as its sender, a way to tell which invitation was clicked.
                acceptButton.Clicked += AcceptChatInvite;
                acceptButton.SetBinding(Button.CommandParameterProperty, "Id");
                grid.Children.Add(acceptButton);

                var rejectButton = new Button
                {
                    Text = "Reject",
                    Style = FindStyle("ChatActionButtonStyle"),
                    BackgroundColor = Color.FromArgb("#2A2D33"),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(rejectButton, 2);
                Grid.SetColumn(rejectButton, 3);
                rejectButton.Clicked += RejectChatInvite;
                rejectButton.SetBinding(Button.CommandParameterProperty, "Id");
                grid.Children.Add(rejectButton);

                innerBorder.Content = grid;
                outerBorder.Content = innerBorder;
                return outerBorder;
            });
        }

        /// <summary>
        /// Page resources take precedence over application resources. The result is null when
        /// neither has the key or when the stored value is not a Style, because the as cast yields
        /// null; a Button whose Style is null keeps its default look.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value as Style;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as Style;
            return null;
        }
    }
}
