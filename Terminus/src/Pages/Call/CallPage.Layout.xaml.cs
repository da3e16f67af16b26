// The call screen's layout, built in code (the page has no XAML): the video surface, the waiting
// overlay with the incoming and outgoing buttons, the name card, the control rows and the device sheet.
using Microsoft.Maui.Controls.Shapes;

namespace Terminus.Pages.Call;

public partial class CallPage
{
    /// <summary>
    /// WebView that carries the call's media; displayDevices calls its JavaScript, and it spans all
    /// four root rows beneath every overlay.
    /// </summary>
    private WebView WebRTCView;
    /// <summary>
    /// Full-screen ringing and calling layer at ZIndex 30, above the device sheet; it starts hidden
    /// and holds IncomingActions and OutgoingActions, both also hidden, in its bottom row.
    /// </summary>
    private Grid WaitingOverlay;
    private Label WaitingCallStatusLabel;
    private HorizontalStackLayout IncomingActions;
    private VerticalStackLayout OutgoingActions;
    private Border TopInfoCard;
    private Border UserAvatarImage;
    private VerticalStackLayout NameLabel;
    private Label CallTimerLabel;
    /// <summary>
    /// The video and audio control rows share root row 2; the video row starts hidden and the audio
    /// row visible.
    /// </summary>
    private Grid ControlsVideo;
    private ImageButton CamBtn;
    private ImageButton MicBtn;
    private Grid ControlsAudio;
    private ImageButton MicAudioBtn;
    /// <summary>
    /// Device sheet layer at ZIndex 20 that starts hidden with Opacity 0; tapping its backdrop runs
    /// the bound CloseDeviceSheetCommand.
    /// </summary>
    private Grid DeviceSheetOverlay;
    private Border DeviceSheetCard;
    private Picker MicPickerSheet;
    private Picker SpeakerPickerSheet;
    private Picker CameraPickerSheet;
    private Grid DeviceBusyOverlay;
    private Border CallStatusBar;

    /// <summary>
    /// Builds the whole tree in code on a four-row root grid (Auto, Star, Auto, fixed 50).
    /// Background layers span all rows and stack in the order they are added, while ZIndex lifts
    /// the waiting overlay (30), device sheet (20), status bar (10), and top card and controls (5).
    /// The AvatarImageConverter resource must already exist in the application resources. The paths
    /// StatusBarTextValue, UserAvatar, FirstNameLine, SecondNameLine and CloseDeviceSheetCommand
    /// are resolved against the page's binding context.
    /// </summary>
    private void InitializeComponent()
    {
        BackgroundColor = Colors.Black;

        var avatarConverter = (IValueConverter)Application.Current!.Resources["AvatarImageConverter"];

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(50)))
        };

        // Remote / local video surface
        WebRTCView = new WebView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetRowSpan(WebRTCView, 4);
        rootGrid.Children.Add(WebRTCView);

        var placeholderLayout = new Microsoft.Maui.Controls.Compatibility.RelativeLayout
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#111214"),
            IsVisible = false
        };
        Grid.SetRowSpan(placeholderLayout, 4);
        rootGrid.Children.Add(placeholderLayout);

        var shadeGrid = new Grid
        {
            InputTransparent = true,
            Background = CreateShadeGradient()
        };
        Grid.SetRowSpan(shadeGrid, 4);
        rootGrid.Children.Add(shadeGrid);

        // Waiting overlay (ringing / calling)
        WaitingOverlay = new Grid
        {
            IsVisible = false,
            ZIndex = 30,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Background = CreateShadeGradient()
        };
        Grid.SetRowSpan(WaitingOverlay, 4);

        var statusLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#7B7D82"),
            FontAttributes = FontAttributes.Bold
        };
        statusLabel.SetBinding(Label.TextProperty, new Binding("StatusBarTextValue"));
        var statusStack = new StackLayout
        {
            Background = Brush.Transparent,
            Padding = new Thickness(0),
            HeightRequest = 20
        };
        statusStack.Children.Add(statusLabel);
        var statusGrid = new Grid { Padding = new Thickness(14, 14, 14, 8) };
        Grid.SetRow(statusGrid, 0);
        statusGrid.Children.Add(statusStack);
        WaitingOverlay.Children.Add(statusGrid);

        WaitingCallStatusLabel = new Label
        {
            Text = "Calling...",
            TextColor = Color.FromArgb("#A0A3AA"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 14
        };
        var waitingInfo = new VerticalStackLayout
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        waitingInfo.Children.Add(CreateAvatarBorder(avatarConverter));
        waitingInfo.Children.Add(CreateNameStack());
        waitingInfo.Children.Add(WaitingCallStatusLabel);
        var waitingCard = CreateInfoCard(LayoutOptions.Center);
        waitingCard.Content = waitingInfo;
        var waitingCardGrid = new Grid
        {
            Padding = new Thickness(24),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetRow(waitingCardGrid, 1);
        waitingCardGrid.Children.Add(waitingCard);
        WaitingOverlay.Children.Add(waitingCardGrid);

        var noticeBorder = new Border
        {
            Margin = new Thickness(24, 0, 24, 70),
            Padding = new Thickness(12, 10),
            Stroke = new SolidColorBrush(Color.FromArgb("#2A2D32")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 350,
            Background = CreateGradient(new Point(0, 0), new Point(1, 1), ("#101214", 0f), ("#0C0E10", 1f)),
            Content = new Label
            {
                Text = "For the best experience, please stay on this screen during the call. Leaving it may cause the call to end.",
                FontSize = 13,
                TextColor = Color.FromArgb("#7B7D82"),
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            }
        };
        Grid.SetRow(noticeBorder, 2);
        WaitingOverlay.Children.Add(noticeBorder);

        IncomingActions = new HorizontalStackLayout
        {
            Spacing = 42,
            Margin = new Thickness(0, 16, 0, 36),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Grid.SetRow(IncomingActions, 3);
        IncomingActions.Children.Add(CreateActionCircle(CreateCallButton("callpageiconcancel2.png", 60, RejectIncomingCall)));
        IncomingActions.Children.Add(CreateActionCircle(CreateCallButton("callusertap.png", 56, AcceptIncomingCall)));
        WaitingOverlay.Children.Add(IncomingActions);

        OutgoingActions = new VerticalStackLayout
        {
            Margin = new Thickness(0, 16, 0, 36),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Grid.SetRow(OutgoingActions, 3);
        OutgoingActions.Children.Add(CreateActionCircle(CreateCallButton("callpageiconcancel2.png", 60, CancelOutgoingCall)));
        WaitingOverlay.Children.Add(OutgoingActions);
        rootGrid.Children.Add(WaitingOverlay);

        // Top info card shown during the call
        var topInfoGrid = new Grid
        {
            Padding = new Thickness(24, 48, 24, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            ZIndex = 5
        };
        Grid.SetRow(topInfoGrid, 0);
        Grid.SetRowSpan(topInfoGrid, 2);
        UserAvatarImage = CreateAvatarBorder(avatarConverter);
        NameLabel = CreateNameStack();
        CallTimerLabel = new Label
        {
            IsVisible = false,
            FontSize = 14,
            TextColor = Color.FromArgb("#A0A3AA"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = "00:00"
        };
        var topInfo = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        topInfo.Children.Add(UserAvatarImage);
        topInfo.Children.Add(NameLabel);
        topInfo.Children.Add(CallTimerLabel);
        TopInfoCard = CreateInfoCard(LayoutOptions.Start);
        TopInfoCard.Content = topInfo;
        topInfoGrid.Children.Add(TopInfoCard);
        rootGrid.Children.Add(topInfoGrid);

        // Video call controls
        ControlsVideo = CreateControlsGrid(4, isVisible: false);
        CamBtn = CreateCallButton("callcamlite.png", 42, ToggelCameraClick);
        MicBtn = CreateCallButton("callmic.png", 42, ToggleMicClick);
        ControlsVideo.Children.Add(CreateEndCallCell(0, CreateCallButton("callpageiconcancel2.png", 60, EndCallClick)));
        ControlsVideo.Children.Add(CreateControlCell(1, CreateCallButton("gear.png", 42, OpenDeviceSheetClicked)));
        ControlsVideo.Children.Add(CreateControlCell(2, CamBtn));
        ControlsVideo.Children.Add(CreateControlCell(3, MicBtn));
        rootGrid.Children.Add(ControlsVideo);

        // Audio call controls
        ControlsAudio = CreateControlsGrid(3, isVisible: true);
        MicAudioBtn = CreateCallButton("callmic.png", 42, ToggleMicClick);
        ControlsAudio.Children.Add(CreateEndCallCell(0, CreateCallButton("callpageiconcancel2.png", 60, EndCallClick)));
        ControlsAudio.Children.Add(CreateControlCell(1, CreateCallButton("gear.png", 42, OpenDeviceSheetClicked)));
        ControlsAudio.Children.Add(CreateControlCell(2, MicAudioBtn));
        rootGrid.Children.Add(ControlsAudio);

        // Device selection sheet
        DeviceSheetOverlay = new Grid
        {
            IsVisible = false,
            Opacity = 0,
            ZIndex = 20,
            InputTransparent = false
        };
        Grid.SetRowSpan(DeviceSheetOverlay, 4);

        var sheetBackdrop = new BoxView
        {
            BackgroundColor = new Color(0f, 0f, 0.8f, 0f),
            InputTransparent = false
        };
        var closeSheetTap = new TapGestureRecognizer();
        closeSheetTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CloseDeviceSheetCommand"));
        sheetBackdrop.GestureRecognizers.Add(closeSheetTap);
        DeviceSheetOverlay.Children.Add(sheetBackdrop);

        var sheetGrid = new Grid
        {
            Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        DeviceSheetCard = new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#34373C")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) },
            Padding = new Thickness(22, 20),
            MaximumWidthRequest = 350,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Background = CreateCardGradient()
        };

        var sheetContent = new Grid
        {
            RowSpacing = 10,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };

        var sheetTitle = new Label
        {
            Text = "Audio / Video Devices",
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            TextColor = Color.FromArgb("#F2F2F3"),
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(sheetTitle, 0);
        sheetContent.Children.Add(sheetTitle);

        sheetContent.Children.Add(CreateSheetLabel(1, "Microphone", new Thickness(0)));
        MicPickerSheet = CreateSheetPicker("Select microphone");
        sheetContent.Children.Add(CreatePickerBorder(2, MicPickerSheet));

        sheetContent.Children.Add(CreateSheetLabel(3, "Speakers / Output", new Thickness(0, 6, 0, 0)));
        SpeakerPickerSheet = CreateSheetPicker("Select output");
        sheetContent.Children.Add(CreatePickerBorder(4, SpeakerPickerSheet));

        sheetContent.Children.Add(CreateSheetLabel(5, "Camera", new Thickness(0, 6, 0, 0)));
        CameraPickerSheet = CreateSheetPicker("Select camera");
        sheetContent.Children.Add(CreatePickerBorder(6, CameraPickerSheet));

        var sheetButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(sheetButtons, 8);
        var applyButton = CreateSheetButton("Apply", ApplyDevicesClicked);
        Grid.SetColumn(applyButton, 1);
        sheetButtons.Children.Add(CreateSheetButton("Cancel", CancelDeviceSheetClicked));
        sheetButtons.Children.Add(applyButton);
        sheetContent.Children.Add(sheetButtons);

        DeviceBusyOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = new Color(0f, 0f, 0.4f, 0f)
        };
        DeviceBusyOverlay.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 26,
            HeightRequest = 26,
            Color = Color.FromArgb("#EDEDED"),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        });
        sheetContent.Children.Add(DeviceBusyOverlay);

        DeviceSheetCard.Content = sheetContent;
        sheetGrid.Children.Add(DeviceSheetCard);
        DeviceSheetOverlay.Children.Add(sheetGrid);
        rootGrid.Children.Add(DeviceSheetOverlay);

        var bottomFade = new Grid
        {
            InputTransparent = true,
            Background = CreateGradient(new Point(0, 0), new Point(0, 1), ("#00000000", 0f), ("#55000000", 1f))
        };
        Grid.SetRow(bottomFade, 3);
        rootGrid.Children.Add(bottomFade);

        CallStatusBar = new Border
        {
            HeightRequest = 10,
            IsVisible = false,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            StrokeThickness = 0,
            ZIndex = 10,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 0, 10, 10) },
            Background = CreateGradient(new Point(0, 0), new Point(1, 0), ("#00FF99", 0f), ("#66FFCC", 1f))
        };
        Grid.SetRow(CallStatusBar, 0);
        rootGrid.Children.Add(CallStatusBar);

        Content = rootGrid;
    }

    /// <summary>
    /// Adds one GradientStop per tuple in order, parsing each hex string with Color.FromArgb;
    /// offsets run from 0 to 1 along the start-to-end line, so end (0,1) gives a vertical gradient,
    /// (1,0) a horizontal one and (1,1) a diagonal one.
    /// </summary>
    private static LinearGradientBrush CreateGradient(Point start, Point end, params (string Hex, float Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var stop in stops)
        {
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(stop.Hex), stop.Offset));
        }
        return brush;
    }

    /// <summary>
    /// Vertical shade used behind the video and under the waiting overlay; each call returns a new
    /// brush, so the two views never share one instance.
    /// </summary>
    private static LinearGradientBrush CreateShadeGradient() =>
        CreateGradient(new Point(0, 0), new Point(0, 1),
            ("#22000000", 0f), ("#08000000", 0.25f), ("#08000000", 0.7f), ("#99000000", 1f));

    private static LinearGradientBrush CreateCardGradient() =>
        CreateGradient(new Point(0, 0), new Point(1, 1),
            ("#141518", 0f), ("#17191C", 0.55f), ("#111214", 1f));

    private static LinearGradientBrush CreateControlGradient() =>
        CreateGradient(new Point(0, 0), new Point(1, 0),
            ("#0B0C0E", 0f), ("#121316", 0.4f), ("#1A1C20", 0.75f), ("#23252A", 1f));

    /// <summary>
    /// Rounded card at most 300 wide, used both for the centered waiting card and the top-aligned
    /// in-call card.
    /// </summary>
    private static Border CreateInfoCard(LayoutOptions verticalOptions) => new Border
    {
        Stroke = new SolidColorBrush(Color.FromArgb("#3C4046")),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(24) },
        Padding = new Thickness(20, 22),
        MaximumWidthRequest = 300,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = verticalOptions,
        Background = CreateCardGradient()
    };

    /// <summary>
    /// A corner radius of 60 is half the 120 size, so the border clips the avatar to a circle. The
    /// image shows UserAvatar through the supplied converter. Because this is called twice, the
    /// waiting and in-call avatars are two separate views bound to the same value.
    /// </summary>
    private static Border CreateAvatarBorder(IValueConverter avatarConverter)
    {
        var avatarImage = new Image
        {
            Aspect = Aspect.AspectFill,
            WidthRequest = 120,
            HeightRequest = 120
        };
        avatarImage.SetBinding(Image.SourceProperty, new Binding("UserAvatar", converter: avatarConverter));

        return new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#2C2F35")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(60) },
            WidthRequest = 120,
            HeightRequest = 120,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb("#16181B")),
            HorizontalOptions = LayoutOptions.Center,
            Content = avatarImage
        };
    }

    /// <summary>
    /// Two one-line labels bound to FirstNameLine and SecondNameLine in a 200-wide stack, so long
    /// names are cut with a tail ellipsis rather than wrapped.
    /// </summary>
    private static VerticalStackLayout CreateNameStack()
    {
        var nameStack = new VerticalStackLayout
        {
            WidthRequest = 200,
            MaximumWidthRequest = 200,
            Spacing = 2,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        nameStack.Children.Add(CreateNameLine("FirstNameLine"));
        nameStack.Children.Add(CreateNameLine("SecondNameLine"));
        return nameStack;
    }

    private static Label CreateNameLine(string path)
    {
        var label = new Label
        {
            TextColor = Colors.White,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        label.SetBinding(Label.TextProperty, new Binding(path));
        return label;
    }

    /// <summary>
    /// Attaches the handler to Clicked; callers pass size 60 for end, reject and cancel, 56 for
    /// accept and 42 for the toolbar buttons.
    /// </summary>
    private static ImageButton CreateCallButton(string source, double size, EventHandler clicked)
    {
        var button = new ImageButton
        {
            Source = ImageSource.FromFile(source),
            WidthRequest = size,
            HeightRequest = size,
            CornerRadius = 32,
            BackgroundColor = Colors.Transparent,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Rounded 58-by-58 holder around a call button, used in the waiting overlay and inside the
    /// end-call cell.
    /// </summary>
    private static Border CreateActionCircle(ImageButton button) => new Border
    {
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
        HeightRequest = 58,
        WidthRequest = 58,
        Padding = new Thickness(0),
        HorizontalOptions = LayoutOptions.Center,
        Content = new Grid { Children = { button } }
    };

    /// <summary>
    /// Adds one Auto column per requested count, so the row shrinks to its buttons and stays
    /// centered; every controls grid goes in root row 2.
    /// </summary>
    private static Grid CreateControlsGrid(int columns, bool isVisible)
    {
        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 8, 0, 16),
            ColumnSpacing = 16,
            ZIndex = 5,
            IsVisible = isVisible
        };
        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
        Grid.SetRow(grid, 2);
        return grid;
    }

    /// <summary>
    /// Black 58-by-58 cell placed in the given column; the two cell builders below fill its
    /// content.
    /// </summary>
    private static Border CreateCellBorder(int column)
    {
        var cell = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
            HeightRequest = 58,
            WidthRequest = 58,
            Background = new SolidColorBrush(Colors.Black)
        };
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static Border CreateEndCallCell(int column, ImageButton button)
    {
        var cell = CreateCellBorder(column);
        cell.Content = CreateActionCircle(button);
        return cell;
    }

    /// <summary>
    /// Unlike the end-call cell, this inner border carries the control gradient behind the button.
    /// </summary>
    private static Border CreateControlCell(int column, ImageButton button)
    {
        var cell = CreateCellBorder(column);
        cell.Content = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
            HeightRequest = 58,
            WidthRequest = 58,
            Background = CreateControlGradient(),
            Content = new Grid { Children = { button } }
        };
        return cell;
    }

    private static Label CreateSheetLabel(int row, string text, Thickness margin)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 14,
            TextColor = Color.FromArgb("#F2F2F3"),
            FontAttributes = FontAttributes.Bold,
            Margin = margin
        };
        Grid.SetRow(label, row);
        return label;
    }

    /// <summary>
    /// Items are displayed through their Name property, so whatever is bound as items must expose
    /// Name.
    /// </summary>
    private static Picker CreateSheetPicker(string title) => new Picker
    {
        Title = title,
        TextColor = Colors.White,
        BackgroundColor = Colors.Transparent,
        ItemDisplayBinding = new Binding("Name")
    };

    private static Border CreatePickerBorder(int row, Picker picker)
    {
        var border = new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#34373C")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Padding = new Thickness(10, 5),
            Background = CreateGradient(new Point(0, 0), new Point(0, 1), ("#1C1D20", 0f), ("#18191C", 1f)),
            Content = picker
        };
        Grid.SetRow(border, row);
        return border;
    }

    /// <summary>
    /// Cancel keeps the default column 0 and Apply is moved to column 1 of the sheet's two equal
    /// columns.
    /// </summary>
    private static Button CreateSheetButton(string text, EventHandler clicked)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Color.FromArgb("#1C1D20"),
            TextColor = Color.FromArgb("#F2F2F3"),
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 12,
            BorderColor = Color.FromArgb("#34373C"),
            BorderWidth = 1,
            WidthRequest = 140,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Center
        };
        button.Clicked += clicked;
        return button;
    }
    
}
