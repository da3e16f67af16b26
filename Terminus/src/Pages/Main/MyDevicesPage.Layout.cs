/*
 * Builds the whole page in code: a six-row grid holding a scrolling banner, a header with a back
 * button, a status line bound to StatusBarTextValue, the device list, an info card and a five-icon
 * action bar. Each view gets its row from Grid.SetRow before it is added, so the order of the Add
 * calls doesn't decide placement. The device list takes its card template from
 * CreateDeviceTemplate and shows a placeholder view when it has no items.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Terminus.Pages.Main
{
    public partial class MyDevicesPage : ContentPage
    {
        private ScrollView MarqueeScroll;
        private Label MarqueeLabel;
        private StackLayout StatusBar;
        private Label StatusBarText;
        private CollectionView DevicesCollection;

        /// <summary>
        /// These attributes tell the nullable analysis that the five fields hold values once this
        /// method returns, which is true because the method assigns each of them.
        /// </summary>
        [MemberNotNull(nameof(MarqueeScroll))]
        [MemberNotNull(nameof(MarqueeLabel))]
        [MemberNotNull(nameof(StatusBar))]
        [MemberNotNull(nameof(StatusBarText))]
        [MemberNotNull(nameof(DevicesCollection))]
        private void InitializeComponent()
        {
            Title = "MyDevicesPage";
            Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                ("#040404", 0f), ("#070707", 0.35f), ("#0A0A0A", 0.7f), ("#0E0E0E", 1f));

            var rootGrid = new Grid
            {
                RowSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(76))
                }
            };

            // Scrolling banner
            var marqueeGrid = new Grid
            {
                HeightRequest = 26,
                Padding = new Thickness(0, 6, 0, 0),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(marqueeGrid, 0);

            MarqueeLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#8E9299"),
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(12, 0)
            };
            MarqueeScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                VerticalOptions = LayoutOptions.Center,
                Content = MarqueeLabel
            };
            marqueeGrid.Add(MarqueeScroll);
            rootGrid.Add(marqueeGrid);

            // Status bar
            var statusGrid = new Grid
            {
                BackgroundColor = Color.FromArgb("#050505"),
                Padding = new Thickness(10, 10, 10, 5),
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
            };
            Grid.SetRow(statusGrid, 2);

            StatusBar = new StackLayout
            {
                Padding = new Thickness(0),
                IsVisible = true,
                Background = CreateGradient(new Point(0, 0), new Point(1, 0),
                    ("#000000", 0f), ("#050505", 0.2f), ("#0A0A0A", 0.5f), ("#050505", 0.8f), ("#000000", 1f))
            };
            Grid.SetRow(StatusBar, 0);

            StatusBarText = new Label
            {
                FontSize = 12,
                TextColor = Color.FromArgb("#7B7D82"),
                FontAttributes = FontAttributes.Bold
            };
            StatusBarText.SetBinding(Label.TextProperty, new Binding("StatusBarTextValue"));
            StatusBar.Add(StatusBarText);
            statusGrid.Add(StatusBar);
            rootGrid.Add(statusGrid);

            // Header
            var headerGrid = new Grid
            {
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition(new GridLength(1)),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1))
                }
            };
            Grid.SetRow(headerGrid, 1);

            var topDivider = CreateDivider();
            Grid.SetRow(topDivider, 0);
            headerGrid.Add(topDivider);

            var headerBar = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(12, 14),
                Background = CreateGradient(new Point(0, 0), new Point(0, 1),
                    ("#020202", 0f), ("#060606", 0.55f), ("#0C0C0C", 1f))
            };
            Grid.SetRow(headerBar, 1);

            var backButton = new ImageButton
            {
                Source = ImageSource.FromFile("back.png"),
                BackgroundColor = Colors.Transparent,
                WidthRequest = 22,
                HeightRequest = 22,
                Padding = new Thickness(4),
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(backButton, 0);
            backButton.Clicked += OnBackClicked;
            headerBar.Add(backButton);

            var titleGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(titleGrid, 1);

            var headerIcon = CreateIconFrame("device.png");
            Grid.SetColumn(headerIcon, 0);
            titleGrid.Add(headerIcon);

            var titleLabel = new Label
            {
                Text = "My Devices",
                FontSize = 18,
                TextColor = Colors.White,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(titleLabel, 1);
            titleGrid.Add(titleLabel);

            headerBar.Add(titleGrid);
            headerGrid.Add(headerBar);

            var bottomDivider = CreateDivider();
            Grid.SetRow(bottomDivider, 2);
            headerGrid.Add(bottomDivider);
            rootGrid.Add(headerGrid);

            // Device list
            DevicesCollection = new CollectionView
            {
                BackgroundColor = Colors.Transparent,
                Margin = new Thickness(12, 5, 12, 0),
                SelectionMode = SelectionMode.None,
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 5 }
            };
            Grid.SetRow(DevicesCollection, 3);

            DevicesCollection.ItemTemplate = CreateDeviceTemplate();

            var emptyView = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 12,
                Padding = new Thickness(30)
            };
            var emptyIconBorder = new Border
            {
                WidthRequest = 70,
                HeightRequest = 70,
                StrokeThickness = 1,
                Stroke = new SolidColorBrush(Color.FromArgb("#1C1F24")),
                BackgroundColor = Color.FromArgb("#0D0F12"),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(22) },
                Padding = new Thickness(16),
                Content = new Image
                {
                    Source = ImageSource.FromFile("device.png"),
                    Aspect = Aspect.AspectFit,
                    Opacity = 1
                }
            };
            emptyView.Add(emptyIconBorder);
            emptyView.Add(new Label
            {
                Text = "No devices found",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#FFFFFF"),
                HorizontalOptions = LayoutOptions.Center
            });
            emptyView.Add(new Label
            {
                Text = "Your authorized devices will appear here.",
                FontSize = 12,
                TextColor = Color.FromArgb("#5E636B"),
                HorizontalOptions = LayoutOptions.Center
            });
            DevicesCollection.EmptyView = emptyView;
            rootGrid.Add(DevicesCollection);

            // Info card
            var infoStack = new VerticalStackLayout
            {
                Margin = new Thickness(12, 16, 12, 0),
                Spacing = 10
            };
            Grid.SetRow(infoStack, 4);

            var infoOuterBorder = new Border
            {
                Padding = new Thickness(1.3),
                Margin = new Thickness(0, 5),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                    ("#1A1919", 0f), ("#3A3D42", 0.3f), ("#4A4D52", 1f))
            };
            var infoInnerBorder = new Border
            {
                Padding = new Thickness(18),
                StrokeThickness = 0,
                Stroke = new SolidColorBrush(Color.FromArgb("#23272D")),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                    ("#0D0F12", 0f), ("#121418", 0.55f), ("#16191D", 1f))
            };

            var infoGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 14
            };
            var infoIcon = CreateIconFrame("infoicon.png");
            Grid.SetColumn(infoIcon, 0);
            infoGrid.Add(infoIcon);

            var infoTextGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Star)
                }
            };
            Grid.SetColumn(infoTextGrid, 1);

            var keysLabel = CreateInfoLabel("Unlike other messengers, Terminus doesn't expose your encryption keys via internet.");
            Grid.SetRow(keysLabel, 0);
            infoTextGrid.Add(keysLabel);

            var chatsLabel = CreateInfoLabel("Your chats stay on one device at a time.");
            Grid.SetRow(chatsLabel, 1);
            infoTextGrid.Add(chatsLabel);

            infoGrid.Add(infoTextGrid);
            infoInnerBorder.Content = infoGrid;
            infoOuterBorder.Content = infoInnerBorder;
            infoStack.Add(infoOuterBorder);
            rootGrid.Add(infoStack);

            // Bottom action bar
            var actionBar = new Grid
            {
                ColumnSpacing = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0),
                Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                    ("#040404", 0f), ("#080808", 0.6f), ("#0E0E0E", 1f)),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            Grid.SetRow(actionBar, 5);

            actionBar.Add(CreateActionIcon("flash.png", 0, OnFlashTapped));
            actionBar.Add(CreateActionIcon("gflash.png", 1, OnGFlashTapped));
            actionBar.Add(CreateActionIcon("mail.png", 2, OnMailTapped));
            actionBar.Add(CreateActionIcon("call.png", 3, OnCallTapped));
            actionBar.Add(CreateActionIcon("groupcall.png", 4, OnGroupCallTapped));
            rootGrid.Add(actionBar);

            Content = rootGrid;
        }

        /// <summary>
        /// Unlike the template's overload with a fixed diagonal, this one takes the start and end
        /// points. So (0,0) to (1,0) runs left to right, and (0,0) to (0,1) runs top to bottom.
        /// </summary>
        private static LinearGradientBrush CreateGradient(Point start, Point end, params (string Color, float Offset)[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
            foreach (var stop in stops)
            {
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(stop.Color), stop.Offset));
            }
            return brush;
        }

        private static BoxView CreateDivider()
        {
            return new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#3A3D42"),
                HorizontalOptions = LayoutOptions.Fill
            };
        }

        /// <summary>
        /// Clipping to the 17-radius corners rounds the 40 by 40 image, which AspectFill scales to
        /// cover the frame and then crops.
        /// </summary>
        private static Frame CreateIconFrame(string source)
        {
            return new Frame
            {
                WidthRequest = 40,
                HeightRequest = 40,
                Padding = new Thickness(0),
                CornerRadius = 17,
                HasShadow = false,
                BorderColor = Colors.Transparent,
                BackgroundColor = Colors.Transparent,
                IsClippedToBounds = true,
                VerticalOptions = LayoutOptions.Center,
                Content = new Image
                {
                    Source = ImageSource.FromFile(source),
                    Aspect = Aspect.AspectFill
                }
            };
        }

        private static Label CreateInfoLabel(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = 13,
                TextColor = Color.FromArgb("#C8CCD1"),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center
            };
        }

        /// <summary>
        /// The column picks one of the action bar's five equal columns, and a single tap raises the
        /// given handler.
        /// </summary>
        private static Image CreateActionIcon(string source, int column, EventHandler<TappedEventArgs> tapped)
        {
            var icon = new Image
            {
                Source = ImageSource.FromFile(source),
                WidthRequest = 55,
                HeightRequest = 55,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(icon, column);

            var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tap.Tapped += tapped;
            icon.GestureRecognizers.Add(tap);
            return icon;
        }
    }
}
