/*
 * Builds one chat row card in code for the ChatsPage list, with the same layout as
 * CreateChatRowTemplate. It has an outer rim border whose gradient follows UpdatedChat, an inner
 * dark border that handles taps, and a grid holding the avatar, name line, status line and time.
 * Event handlers and resource lookups go through root, so the row's tap and loaded events reach
 * that page's OnChatTapped and OnRowLoaded. Avatar and name bindings use a path built from other,
 * not a fixed property. Converters are found by key with FindResource, which returns null instead
 * of throwing when a key is missing.
 */
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
namespace Terminus.Pages.Main
{
    public partial class ChatsPage : ContentPage, INotifyPropertyChanged
    {
        private sealed partial class ChatRowTemplate
        {
            /// <summary>
            /// Returns the finished outer Border; each call creates a new element tree, so rows
            /// share no controls, only the handlers on root.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var card = new Border
                {
                    Padding = new Thickness(1.3),
                    StrokeThickness = 0,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
                    Margin = new Thickness(0, 5)
                };
                // Gives the card its own name scope, so the grid registered below as "RowRoot" is
                // found by name lookups inside this row without clashing with other rows.
                var nameScope = new Microsoft.Maui.Controls.Internals.NameScope();
                Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(card, nameScope);

                // When UpdatedChat is "True" the rim shows a blue gradient; the 1.3 padding leaves
                // this background visible as a thin border around the inner content.
                card.Triggers.Add(new DataTrigger(typeof(Border))
                {
                    Binding = new Binding("UpdatedChat"),
                    Value = "True",
                    Setters =
                    {
                        new Setter
                        {
                            Property = VisualElement.BackgroundProperty,
                            Value = new LinearGradientBrush
                            {
                                StartPoint = new Point(0, 0),
                                EndPoint = new Point(1, 1),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromArgb("#00B7FF"), 0f),
                                    new GradientStop(Color.FromArgb("#2F6BFF"), 0.5f),
                                    new GradientStop(Color.FromArgb("#00B7FF"), 1f)
                                }
                            }
                        }
                    }
                });
                // The "False" case uses a grey gradient; for any other value neither trigger
                // applies, and this code sets no background on the card.
                card.Triggers.Add(new DataTrigger(typeof(Border))
                {
                    Binding = new Binding("UpdatedChat"),
                    Value = "False",
                    Setters =
                    {
                        new Setter
                        {
                            Property = VisualElement.BackgroundProperty,
                            Value = new LinearGradientBrush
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
                        }
                    }
                });

                var content = new Border
                {
                    StrokeThickness = 0,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(11) },
                    Padding = new Thickness(14, 12)
                };
                // The CommandParameter binding to "." passes the row's own binding context, which
                // OnChatTapped casts to Chat.
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += root.OnChatTapped;
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                content.GestureRecognizers.Add(tapGestureRecognizer);
                // A dark diagonal gradient from top-left to bottom-right, drawn inside the
                // 11-radius inner shape so it sits just within the 12-radius rim.
                content.Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb("#0D0E10"), 0f),
                        new GradientStop(Color.FromArgb("#101114"), 0.55f),
                        new GradientStop(Color.FromArgb("#13151A"), 1f)
                    }
                };

                // Columns 0 and 2 size to their content and column 1 takes the remaining width;
                // two auto rows stack the name above the status.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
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
                ((Microsoft.Maui.Controls.Internals.INameScope)nameScope).RegisterName("RowRoot", grid);
                // Keeps any StyleId already present and otherwise tags the grid "RowRoot", the
                // same StyleId CreateChatRowTemplate uses.
                if (grid.StyleId == null)
                    grid.StyleId = "RowRoot";
                // OnRowLoaded adds the "ChatRow" semantic hint once the grid has loaded.
                grid.Loaded += root.OnRowLoaded;

                var avatarHost = new AbsoluteLayout
                {
                    WidthRequest = 52,
                    HeightRequest = 52
                };
                Grid.SetRowSpan(avatarHost, 2);
                Grid.SetColumn(avatarHost, 0);

                // CornerRadius 26 is half the 52 width and height, so with clipping the frame
                // shows the image as a circle.
                var avatarFrame = new Frame
                {
                    WidthRequest = 52,
                    HeightRequest = 52,
                    CornerRadius = 26f,
                    Padding = new Thickness(0),
                    HasShadow = false,
                    BorderColor = Colors.Transparent,
                    BackgroundColor = Colors.Transparent,
                    IsClippedToBounds = true
                };
                AbsoluteLayout.SetLayoutFlags(avatarFrame, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(avatarFrame, new Rect(0.5, 0.5, 52, 52));

                var avatarImage = new Image { Aspect = Aspect.AspectFill };
                // The path is other followed by ".Avatar"; if AvatarImageConverter is not found,
                // casting the null gives a binding with no converter.
                avatarImage.SetBinding(Image.SourceProperty,
                    new Binding(other + ".Avatar", converter: (IValueConverter?)FindResource("AvatarImageConverter")));
                avatarFrame.Content = avatarImage;
                avatarHost.Children.Add(avatarFrame);
                grid.Children.Add(avatarHost);

                var nameLabel = new Label
                {
                    FontSize = 16,
                    TextColor = Colors.White,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 1);
                // Uses the same other prefix as the avatar binding, so the name and the image read
                // from the same object.
                nameLabel.SetBinding(Label.TextProperty, new Binding(other + ".FullName"));
                grid.Children.Add(nameLabel);

                var statusLabel = new Label
                {
                    FontSize = 13,
                    TextColor = Color.FromArgb("#E6E6E6"),
                    LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                Grid.SetRow(statusLabel, 1);
                Grid.SetColumn(statusLabel, 1);
                // The status values are distinct, so at most one ChatStatus trigger matches at a
                // time; Pending, Rejected and Closed set fixed text.
                statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("ChatStatus"),
                    Value = "Pending",
                    Setters = { new Setter { Property = Label.TextProperty, Value = "Pending..." } }
                });
                statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("ChatStatus"),
                    Value = "Rejected",
                    Setters = { new Setter { Property = Label.TextProperty, Value = "Rejected" } }
                });
                // For Accepted the setter value is a Binding, so the label shows
                // LastMessage.Message instead of a fixed string.
                statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("ChatStatus"),
                    Value = "Accepted",
                    Setters = { new Setter { Property = Label.TextProperty, Value = new Binding("LastMessage.Message") } }
                });
                statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("ChatStatus"),
                    Value = "Closed",
                    Setters = { new Setter { Property = Label.TextProperty, Value = "Closed" } }
                });
                grid.Children.Add(statusLabel);

                // Sits in the right-hand auto column across both rows, aligned to the top-right of
                // the row.
                var timeLabel = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#D7D8DB"),
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End
                };
                Grid.SetRow(timeLabel, 0);
                Grid.SetColumn(timeLabel, 2);
                Grid.SetRowSpan(timeLabel, 2);
                // Shows DisplayTimestamp through UtcToLocalTimeConverter when that resource
                // exists, and the raw value otherwise.
                timeLabel.SetBinding(Label.TextProperty,
                    new Binding("DisplayTimestamp", converter: (IValueConverter?)FindResource("UtcToLocalTimeConverter")));
                grid.Children.Add(timeLabel);

                content.Content = grid;
                card.Content = content;
                return card;
            }

            /// <summary>
            /// Checks root's resources first, then the application's if a current application
            /// exists, and returns null when neither has the key.
            /// </summary>
            private object? FindResource(string key)
            {
                if (root.Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }
        }
    }
}
