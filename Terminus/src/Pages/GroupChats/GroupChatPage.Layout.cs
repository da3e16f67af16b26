/*
 * Builds the group chat page's whole visual tree in code rather than markup. The root grid stacks
 * four rows: status bar, header, message list and compose area. Two overlays, the header menu and
 * the busy card, each span all four rows. Each message row comes from one of two data templates,
 * both handed to a MessageTemplateEditor. The templates are also stored in the page's Resources.
 * Controls that event handlers need to reach are kept in fields.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls.Shapes;
using Terminus.ResourcesLogic;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    private StackLayout StatusBar;
    private Label StatusBarText;
    private ImageButton HeaderMenuButton;
    private CollectionView MessagesCollectionView;
    private Editor MessageEntry;
    private Label ByteCounterLabel;
    private Border AttachmentPreview;
    private Label AttachmentFileNameLabel;
    private Grid HeaderMenuOverlay;

    /// <summary>
    /// Each stop pairs a hex colour string with an offset along the start-to-end line, and stops
    /// are added in the order given.
    /// </summary>
    private static LinearGradientBrush CreateGradient(Point start, Point end, params (string Color, float Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (color, offset) in stops)
        {
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(color), offset));
        }

        return brush;
    }

    // Own messages: the swipe-to-delete row of GroupChatPage.MessageRow.
    private object LoadCurrentUserTemplate() => new MessageRowTemplate { root = this }.LoadDataTemplate();

    // Other members' messages: a left-aligned bubble with the sender's name, the attachment card,
    // the text and the time.
    private object LoadRecipientTemplate()
    {
        var sender = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Colors.White };
        sender.SetBinding(Label.TextProperty, "SenderFullName");

        var preview = new Image { HeightRequest = 200, WidthRequest = 200, Aspect = Aspect.AspectFill };
        preview.SetBinding(Image.SourceProperty, "AttachmentPreviewImage");
        var fileName = new Label { FontSize = 12, TextColor = Color.FromArgb("#D6D6D8"), LineBreakMode = LineBreakMode.TailTruncation };
        fileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
        var attachment = new VerticalStackLayout { BackgroundColor = Color.FromRgba(0, 0, 0, 1), Children = { preview, fileName } };
        // The card stays hidden unless the item's HasAttachment is true, so text-only messages
        // show no empty image space.
        attachment.SetBinding(VisualElement.IsVisibleProperty, "HasAttachment");
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnAttachmentTapped;
        // Binding "." passes the message item itself as CommandParameter, so the shared tap
        // handler can tell which message was tapped.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        attachment.GestureRecognizers.Add(tap);

        var message = new Label { FontSize = 15, TextColor = Color.FromArgb("#F2F2F3"), LineBreakMode = LineBreakMode.WordWrap };
        message.SetBinding(Label.TextProperty, "Message");
        message.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");
        var time = new Label { FontSize = 8, TextColor = Color.FromArgb("#7B7D82") };
        time.SetBinding(Label.TextProperty, "DisplayDateTime");

        var bubble = new Border
        {
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.Start,
            MinimumWidthRequest = 120,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Background = CreateGradient(new Point(0, 0), new Point(1, 1), ("#1A1B1E", 0f), ("#18191C", 0.5f), ("#151618", 1f)),
            Content = new VerticalStackLayout { Padding = new Thickness(18, 16, 18, 14), Spacing = 10, Children = { sender, attachment, message, time } }
        };
        // Each item's MaxBubbleWidth caps the bubble width, while MinimumWidthRequest of 120 keeps
        // very short messages from shrinking to a sliver.
        bubble.SetBinding(VisualElement.MaximumWidthRequestProperty, "MaxBubbleWidth");
        return new Grid { Padding = new Thickness(10, 8), Children = { bubble } };
    }

    /// <summary>
    /// The templates are built before the CollectionView because its MessageTemplateEditor uses
    /// them. Both overlays use high ZIndex values, and the busy overlay's 9999 draws above the
    /// menu's 9000.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Group Chat";
        SizeChanged += OnPageSizeChanged;
        Background = CreateGradient(new Point(0, 0), new Point(1, 1),
            ("#050505", 0f), ("#070707", 0.35f), ("#0A0A0A", 0.7f), ("#0F0F0F", 1f));

        var currentUserTemplate = new DataTemplate(LoadCurrentUserTemplate);
        var recipientTemplate = new DataTemplate(LoadRecipientTemplate);
        Resources.Add("CurrentUserTemplate", currentUserTemplate);
        Resources.Add("RecipientTemplate", recipientTemplate);

        var root = new Grid
        {
            RowSpacing = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        // -----------------------------
        // Status bar
        // -----------------------------
        StatusBarText = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#7B7D82"),
            FontAttributes = FontAttributes.Bold
        };
        StatusBarText.SetBinding(Label.TextProperty, "StatusBarTextValue");

        StatusBar = new StackLayout
        {
            Padding = new Thickness(0),
            IsVisible = true,
            Background = CreateGradient(new Point(0, 0), new Point(1, 0),
                ("#000000", 0f), ("#050505", 0.2f), ("#0A0A0A", 0.5f), ("#050505", 0.8f), ("#000000", 1f)),
            Children = { StatusBarText }
        };

        var statusBarHost = new Grid
        {
            BackgroundColor = Color.FromArgb("#050505"),
            Padding = new Thickness(10, 10, 10, 5),
            Children = { StatusBar }
        };
        root.Add(statusBarHost, 0, 0);

        // -----------------------------
        // Header
        // -----------------------------
        var header = new Grid
        {
            ColumnSpacing = 0,
            RowDefinitions =
            {
                new RowDefinition(new GridLength(1)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(1))
            }
        };

        var topDivider = new BoxView
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#3A3D42"),
            HorizontalOptions = LayoutOptions.Fill
        };
        header.Add(topDivider, 0, 0);

        var headerRow = new Grid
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
        backButton.Clicked += OnBackClicked;
        headerRow.Add(backButton, 0, 0);

        var nameLabel = new Label
        {
            FontSize = 18,
            TextColor = Colors.White,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        headerRow.Add(nameLabel, 1, 0);

        var inviteButton = new ImageButton
        {
            Source = ImageSource.FromFile("addchat.png"),
            BackgroundColor = Colors.Transparent,
            WidthRequest = 18,
            HeightRequest = 18,
            Padding = new Thickness(4),
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center
        };
        inviteButton.Clicked += OnInviteClicked;

        HeaderMenuButton = new ImageButton
        {
            Source = ImageSource.FromFile("more.png"),
            BackgroundColor = Colors.Transparent,
            WidthRequest = 18,
            HeightRequest = 18,
            Padding = new Thickness(4),
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center
        };
        HeaderMenuButton.Clicked += OnHeaderMenuClicked;

        var headerActions = new HorizontalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Children = { inviteButton, HeaderMenuButton }
        };
        headerRow.Add(headerActions, 2, 0);

        header.Add(headerRow, 0, 1);

        var bottomDivider = new BoxView
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#3A3D42"),
            HorizontalOptions = LayoutOptions.Fill
        };
        header.Add(bottomDivider, 0, 2);

        root.Add(header, 0, 1);

        // -----------------------------
        // Messages
        // -----------------------------
        MessagesCollectionView = new CollectionView
        {
            ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepLastItemInView,
            ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(10, 10, 10, 10),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            ItemTemplate = new MessageTemplateEditor
            {
                CurrentUserTemplate = currentUserTemplate,
                RecipientTemplate = recipientTemplate
            }
        };
        MessagesCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "Messages");
        root.Add(MessagesCollectionView, 0, 2);

        // -----------------------------
        // Compose area
        // -----------------------------
        var composeArea = new Grid
        {
            Padding = new Thickness(14, 10, 14, 10),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };

        var attachButton = new ImageButton
        {
            Source = ImageSource.FromFile("attach.png"),
            BackgroundColor = Colors.Transparent,
            WidthRequest = 30,
            HeightRequest = 30,
            Padding = new Thickness(0),
            VerticalOptions = LayoutOptions.Center
        };
        attachButton.Clicked += OnAttachFileClicked;
        composeArea.Add(attachButton, 0, 0);

        var composeGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12,
            RowSpacing = 10,
            MinimumHeightRequest = 60,
            MaximumHeightRequest = 100
        };

        MessageEntry = new Editor
        {
            Placeholder = "Type your message...",
            PlaceholderColor = Color.FromArgb("#6E6E6E"),
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent,
            FontSize = 15,
            Margin = new Thickness(0),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MaxLength = 720,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start
        };
        MessageEntry.SetBinding(Editor.TextProperty, "NewMessage");
        MessageEntry.Focused += MessageEntry_Focused;
        MessageEntry.TextChanged += OnMessageEntryTextChanged;
        composeGrid.Add(MessageEntry, 0, 0);

        var sendButton = new ImageButton
        {
            Source = ImageSource.FromFile("sendmessage.png"),
            BackgroundColor = Colors.Transparent,
            WidthRequest = 42,
            HeightRequest = 42,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        sendButton.Clicked += OnSendMessage;
        composeGrid.Add(sendButton, 1, 0);
        Grid.SetRowSpan(sendButton, 2);

        var composeFooter = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.End
        };

        ByteCounterLabel = new Label
        {
            Text = "0 / 720",
            FontSize = 12,
            TextColor = Color.FromArgb("#6A6A6A"),
            VerticalOptions = LayoutOptions.Center,
            LineHeight = 12
        };
        composeFooter.Add(ByteCounterLabel, 0, 0);

        var attachmentRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 7,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start
        };

        var fileIcon = new Image
        {
            Source = ImageSource.FromFile("fileicon.png"),
            WidthRequest = 18,
            HeightRequest = 18,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center
        };
        attachmentRow.Add(fileIcon, 0, 0);

        AttachmentFileNameLabel = new Label
        {
            Text = "Attached Files: 1",
            FontSize = 12,
            TextColor = Color.FromArgb("#8F949B"),
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        attachmentRow.Add(AttachmentFileNameLabel, 1, 0);

        var removeAttachmentIcon = new Image
        {
            Source = ImageSource.FromFile("close.png"),
            WidthRequest = 12,
            HeightRequest = 12,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center
        };
        var removeAttachmentTap = new TapGestureRecognizer();
        removeAttachmentTap.Tapped += OnRemoveAttachmentClicked;
        removeAttachmentIcon.GestureRecognizers.Add(removeAttachmentTap);
        attachmentRow.Add(removeAttachmentIcon, 2, 0);

        AttachmentPreview = new Border
        {
            IsVisible = false,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            StrokeThickness = 0,
            Padding = new Thickness(0),
            Content = attachmentRow
        };
        composeFooter.Add(AttachmentPreview, 1, 0);

        composeGrid.Add(composeFooter, 0, 1);

        var composeInner = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Padding = new Thickness(18, 14, 14, 12),
            MinimumHeightRequest = 96,
            VerticalOptions = LayoutOptions.Center,
            Background = CreateGradient(new Point(0, 0), new Point(0, 1),
                ("#020202", 0f), ("#060606", 0.55f), ("#0C0C0C", 1f)),
            Content = composeGrid
        };

        var composeOuter = new Border
        {
            Padding = new Thickness(1.3),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                ("#1A1919", 0f), ("#3A3D42", 0.3f), ("#4A4D52", 1f)),
            Content = composeInner
        };
        composeArea.Add(composeOuter, 1, 0);

        root.Add(composeArea, 0, 3);

        // -----------------------------
        // Header menu overlay
        // -----------------------------
        HeaderMenuOverlay = new Grid
        {
            IsVisible = false,
            InputTransparent = false,
            BackgroundColor = Colors.Transparent,
            ZIndex = 9000
        };

        var menuBackground = new BoxView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Colors.Transparent
        };
        var menuBackgroundTap = new TapGestureRecognizer();
        menuBackgroundTap.Tapped += OnHeaderMenuBackgroundTapped;
        menuBackground.GestureRecognizers.Add(menuBackgroundTap);
        HeaderMenuOverlay.Children.Add(menuBackground);

        var clearChatButton = new Button
        {
            Text = "Clear chat",
            BackgroundColor = Colors.Transparent,
            TextColor = Colors.White,
            FontSize = 14,
            Padding = new Thickness(12, 8),
            HorizontalOptions = LayoutOptions.Fill,
            BorderWidth = 0
        };
        clearChatButton.Clicked += OnHeaderClearChatClicked;

        var menuSeparator = new BoxView
        {
            HeightRequest = 1,
            BackgroundColor = Color.FromArgb("#00B7FF"),
            HorizontalOptions = LayoutOptions.Fill
        };

        var deleteChatButton = new Button
        {
            Text = "Delete chat",
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb("#F87171"),
            FontSize = 14,
            Padding = new Thickness(12, 8),
            HorizontalOptions = LayoutOptions.Fill,
            BorderWidth = 0
        };
        deleteChatButton.Clicked += OnHeaderDeleteChatClicked;

        var menuFrame = new Frame
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 50, 10, 0),
            Padding = new Thickness(0),
            CornerRadius = 10,
            HasShadow = false,
            BorderColor = Color.FromArgb("#3A3A3A"),
            Background = CreateGradient(new Point(0, 0), new Point(0, 1),
                ("#020202", 0f), ("#060606", 0.55f), ("#0C0C0C", 1f)),
            Content = new VerticalStackLayout
            {
                Spacing = 0,
                Children = { clearChatButton, menuSeparator, deleteChatButton }
            }
        };
        HeaderMenuOverlay.Children.Add(menuFrame);

        root.Add(HeaderMenuOverlay, 0, 0);
        Grid.SetRowSpan(HeaderMenuOverlay, 4);

        // -----------------------------
        // Busy overlay
        // -----------------------------
        var busyOverlay = new Grid
        {
            ZIndex = 9999,
            BackgroundColor = Color.FromArgb("#80000000"),
            InputTransparent = false,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        busyOverlay.SetBinding(VisualElement.IsVisibleProperty, "IsBusyOverlayVisible");

        var busyIndicator = new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 26,
            HeightRequest = 26,
            Color = Color.FromArgb("#EDEDED"),
            HorizontalOptions = LayoutOptions.Center
        };

        var busyMessageLabel = new Label
        {
            TextColor = Color.FromArgb("#F2F2F3"),
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        busyMessageLabel.SetBinding(Label.TextProperty, "BusyMessage");

        var cancelButton = new Button
        {
            Text = "Cancel",
            BackgroundColor = Color.FromArgb("#1C1D20"),
            TextColor = Color.FromArgb("#F2F2F3"),
            CornerRadius = 12,
            Padding = new Thickness(14, 8),
            BorderColor = Color.FromArgb("#34373C"),
            BorderWidth = 1,
            HorizontalOptions = LayoutOptions.Center
        };
        cancelButton.Clicked += OnCancelOpenAttachment;

        var busyCard = new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#34373C")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) },
            Padding = new Thickness(22, 20),
            MinimumWidthRequest = 260,
            MaximumWidthRequest = 320,
            Background = CreateGradient(new Point(0, 0), new Point(1, 1),
                ("#141518", 0f), ("#17191C", 0.55f), ("#111214", 1f)),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                HorizontalOptions = LayoutOptions.Center,
                Children = { busyIndicator, busyMessageLabel, cancelButton }
            }
        };

        var busyCardHost = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(20),
            Children = { busyCard }
        };
        busyOverlay.Children.Add(busyCardHost);

        root.Add(busyOverlay, 0, 0);
        Grid.SetRowSpan(busyOverlay, 4);

        Content = root;
    }
}
