/*
 * Builds the group conversation page in code. A view model for each message works out the avatar,
 * display name, time and attachment kind from the message data, and a code-built data template
 * binds those values into a bubble with tappable image, video and document cards. The page listens
 * to the group view model. Whenever the pending attachment changes, it rebuilds a one-item preview
 * collection from either the file on disk or the draft's content stream. Disk reads and stream
 * copies run off the UI thread, while every change to the preview collection is posted back to the
 * main thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Terminus.Services.Auth;
using Terminus.Services.Chats;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    /// <summary>
    /// Wraps one ChatMessageDto for binding. Everything except audio progress and the image preview
    /// source and size is computed once in the constructor and never changes afterwards.
    /// </summary>
    private sealed class MessageBubbleViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Backing fields for the notifying properties; the 200 defaults are the same size the
        /// constructor sets for image attachments.
        /// </summary>
        private string? _attachmentPreviewImage;
        private double _attachmentImageWidth = 200;
        private double _attachmentImageHeight = 200;
        private double? _audioWaveProgress;

        public MessageBubbleViewModel(ChatMessageDto message, string currentUserId, string fallbackDisplayName)
        {
            Message = message;
            SenderName = message.SenderName;
            CurrentUserId = currentUserId;
            // The sender comparison ignores case, so ids "ABC" and "abc" count as the same user
            // and the bubble is treated as the user's own.
            IsOwn = string.Equals(message.SenderId, currentUserId, StringComparison.OrdinalIgnoreCase);

            // The avatar falls back in order: the message's own avatar, then GetShellAvatar for
            // the current user's messages, else the bundled person_account.svg for everyone else.
            SenderAvatar = !string.IsNullOrWhiteSpace(message.SenderAvatar)
                ? message.SenderAvatar!
                : (IsOwn ? GetShellAvatar() : "person_account.svg");

            SenderFullName = ResolveSenderName(message, fallbackDisplayName);

            // Whitespace-only text counts as no text, which later hides the message label.
            HasMessage = !string.IsNullOrWhiteSpace(message.Message);
            DisplayDateTime = FormatDateTime(message.DateSent);

            // Attachment metadata
            var hasAttachment = !string.IsNullOrWhiteSpace(message.AttachmentUrl);
            // An explicit attachment file name wins, and only a missing or blank one is taken from
            // the URL. The name is lowercased once below, so the extension checks ignore case,
            // e.g. "PHOTO.JPG" matches ".jpg".
            var fileName = string.IsNullOrWhiteSpace(message.AttachmentFileName)
                ? GetFileNameFromUrl(message.AttachmentUrl)
                : message.AttachmentFileName!;

            // A null content type or URL becomes an empty string, so the StartsWith and Contains
            // calls below never run on null.
            var contentType = message.AttachmentContentType ?? string.Empty;
            var url = message.AttachmentUrl ?? string.Empty;
            var lowerName = fileName.ToLowerInvariant();

            // Each kind matches on content type or on file extension. Image and video need the
            // type to start with the prefix, while audio accepts "audio" anywhere in the type. The
            // flags are computed independently, so one attachment can set several of them, e.g.
            // type "image/png" with name "clip.mp3" is both image and audio.
            bool isImage = hasAttachment && (
                contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                lowerName.EndsWith(".jpg") || lowerName.EndsWith(".jpeg") ||
                lowerName.EndsWith(".png") || lowerName.EndsWith(".gif") ||
                lowerName.EndsWith(".webp"));

            bool isVideo = hasAttachment && (
                contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                lowerName.EndsWith(".mp4") || lowerName.EndsWith(".mov") ||
                lowerName.EndsWith(".wmv") || lowerName.EndsWith(".avi") ||
                lowerName.EndsWith(".m4v"));

            // Audio detection
            bool isAudio = hasAttachment &&
                           (contentType.Contains("audio", StringComparison.OrdinalIgnoreCase) ||
                            lowerName.EndsWith(".m4a") ||
                            lowerName.EndsWith(".mp3") ||
                            lowerName.EndsWith(".wav") ||
                            lowerName.EndsWith(".aac") ||
                            lowerName.EndsWith(".ogg") ||
                            lowerName.EndsWith(".wma"));

            // Document is the leftover kind: any attachment none of the three checks matched, e.g.
            // "report.pdf" with "application/pdf". Without an attachment all four flags stay
            // false.
            bool isDocument = hasAttachment && !isImage && !isVideo && !isAudio;

            HasImageAttachment = isImage;
            HasVideoAttachment = isVideo;
            HasAudioAttachment = isAudio;
            HasDocumentAttachment = isDocument;

            HasAttachment = hasAttachment;
            AttachmentFileNameSafe = fileName;

            // Only images get a preview source. It is the attachment URL itself, so the image
            // control loads it directly, while video, audio and document bubbles keep a null
            // preview.
            if (HasImageAttachment)
            {
                AttachmentImageWidth = 200;
                AttachmentImageHeight = 200;
                AttachmentPreviewImage = url; // absolute URL from backend
            }

            AttachmentIconSource = ResolveAttachmentIcon(isImage, isVideo, isAudio);
        }

        // Audio playback state + wave progress
        public bool IsAudioPlaying { get; set; }

        /// <summary>
        /// The setter compares nullable values, so going from null to 0 raises a change, while
        /// setting the same value again raises nothing.
        /// </summary>
        public double? AudioWaveProgress
        {
            get => _audioWaveProgress;
            set
            {
                if (_audioWaveProgress == value)
                    return;

                _audioWaveProgress = value;
                OnPropertyChanged(nameof(AudioWaveProgress));
            }
        }

        /// <summary>
        /// Every notifying setter in this class raises its change through this helper.
        /// </summary>
        private void OnPropertyChanged(string? v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        public ChatMessageDto Message { get; }
        public string SenderName { get; }
        public string CurrentUserId { get; }
        public bool IsOwn { get; }
        public string SenderAvatar { get; }
        public string SenderFullName { get; }
        public bool HasMessage { get; }
        /// <summary>
        /// Read from the DTO on each access, unlike DisplayDateTime, which is formatted once in the
        /// constructor.
        /// </summary>
        public string DateSent => Message.DateSent;
        public string DisplayDateTime { get; }
        public bool HasAttachment { get; }
        public bool HasImageAttachment { get; }
        public bool HasVideoAttachment { get; }
        public bool HasAudioAttachment { get; }
        public bool HasDocumentAttachment { get; }
        /// <summary>
        /// The incoming template binds this to the bubble's MaximumWidthRequest, capping every
        /// bubble at 600 units.
        /// </summary>
        public double MaxBubbleWidth => 600;

        public string? AttachmentPreviewImage
        {
            get => _attachmentPreviewImage;
            set
            {
                if (_attachmentPreviewImage == value)
                {
                    return;
                }

                _attachmentPreviewImage = value;
                OnPropertyChanged(nameof(AttachmentPreviewImage));
            }
        }

        public double AttachmentImageWidth
        {
            get => _attachmentImageWidth;
            set
            {
                // Changes smaller than 0.1 are ignored, so setting 200.05 over 200 raises no
                // notification and near-identical layout values don't re-trigger bindings.
                if (Math.Abs(_attachmentImageWidth - value) < 0.1d)
                {
                    return;
                }

                _attachmentImageWidth = value;
                OnPropertyChanged(nameof(AttachmentImageWidth));
            }
        }

        public double AttachmentImageHeight
        {
            get => _attachmentImageHeight;
            set
            {
                // Same 0.1 tolerance as the width, so a height change below it leaves both the
                // value and its bindings untouched.
                if (Math.Abs(_attachmentImageHeight - value) < 0.1d)
                {
                    return;
                }

                _attachmentImageHeight = value;
                OnPropertyChanged(nameof(AttachmentImageHeight));
            }
        }

        public string AttachmentFileNameSafe { get; }
        public string AttachmentIconSource { get; }
        /// <summary>
        /// The null-forgiving operator only silences the compiler. The value is null whenever the
        /// message has no attachment, so check HasAttachment before using it.
        /// </summary>
        public string AttachmentUrl => Message.AttachmentUrl!;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Dispose()
        {
            // no-op for audio
        }
    }

    public GroupChatPage(GroupChatViewModel viewModel)
    {
        InitializeComponent();
        // A null view model fails here, before any binding or event wiring happens.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        BindingContext = _viewModel;
        // The audio controller shares the view model's Messages collection and reports its
        // failures through AddErrorMessage.
        _audioPlayback = new AudioPlaybackController(_viewModel.Messages, _viewModel.AddErrorMessage);

        _viewModel.PropertyChanged += OnViewModelMessagesChanged;
        _viewModel.ResetRequested += OnViewModelResetRequested;

        // This handler reacts only to PendingAttachment, and other property changes go to the
        // handler attached above.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // The preview starts empty, so only a draft present right now can fill it.
        PendingAttachmentPreviewImages.Clear();

        // A draft that already exists when the page is built raises no change event, so its
        // preview is started here. The task is not awaited, because a constructor cannot await.
        if (_viewModel.PendingAttachment is not null)
        {
            _ = RefreshPendingAttachmentPreviewAsync();
        }

        _messages.CollectionChanged += OnMessagesCollectionChanged;
        // Both the page and its content feed size changes into the same handler, and the content
        // is hooked only when it exists after InitializeComponent.
        SizeChanged += OnPageSizeChanged;
        if (Content is not null)
        {
            Content.SizeChanged += OnPageSizeChanged;
        }
    }

    // Template for the bubble of a message sent by another member
    private DataTemplate CreateIncomingMessageTemplate()
    {
        // The factory runs for each realized item, so every control below is created fresh for
        // each bubble and bound against its MessageBubbleViewModel.
        return new DataTemplate(() =>
        {
            // Each card gets its own recognizer, because one recognizer belongs to a single view.
            // Binding CommandParameter to "." hands the whole bubble view model to
            // OnAttachmentTapped.
            TapGestureRecognizer CreateAttachmentTap()
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += OnAttachmentTapped;
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                return tap;
            }

            var fileNameColor = Color.FromArgb("#D6D6D8");
            // With an alpha of 01 the card grids look unfilled but still have a background for
            // taps to land on.
            var hitTestBackground = Color.FromArgb("#01000000");

            // The Auto column sizes to the bubble and the Star column takes the remaining width,
            // which keeps incoming bubbles on the left.
            var root = new Grid
            {
                Padding = new Thickness(10, 8),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var bubble = new Border
            {
                StrokeThickness = 0,
                HorizontalOptions = LayoutOptions.Start,
                MinimumWidthRequest = 120,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb("#1A1B1E"), 0f),
                        new GradientStop(Color.FromArgb("#18191C"), 0.5f),
                        new GradientStop(Color.FromArgb("#151618"), 1f)
                    }
                }
            };
            Grid.SetColumn(bubble, 0);
            // The width cap comes from the bound MaxBubbleWidth rather than a value fixed in the
            // template.
            bubble.SetBinding(VisualElement.MaximumWidthRequestProperty, "MaxBubbleWidth");

            // Row 0 holds the header, row 1 the attachment cards and row 2 the text and time.
            var content = new Grid
            {
                Padding = new Thickness(18, 16, 18, 14),
                RowSpacing = 10,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            // Header: avatar + sender name
            var header = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(header, 0);

            var avatarImage = new Image
            {
                Aspect = Aspect.AspectFill,
                WidthRequest = 20,
                HeightRequest = 20
            };
            // The converter is looked up each time the template builds a bubble. If none is
            // registered, the binding passes the avatar string straight to the image source.
            avatarImage.SetBinding(Image.SourceProperty, new Binding("SenderAvatar", converter: ResolveAvatarConverter()));

            var avatarFrame = new Frame
            {
                CornerRadius = 12.5f,
                WidthRequest = 20,
                HeightRequest = 20,
                Padding = new Thickness(0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                VerticalOptions = LayoutOptions.Center,
                IsClippedToBounds = true,
                Content = avatarImage
            };
            header.Children.Add(avatarFrame);

            var senderLabel = new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };
            senderLabel.SetBinding(Label.TextProperty, "SenderFullName");
            header.Children.Add(senderLabel);

            content.Children.Add(header);

            // Attachments
            var attachments = new StackLayout { Spacing = 6 };
            Grid.SetRow(attachments, 1);
            // The whole attachment stack hides for messages without an attachment, and inside it
            // each card shows only when its own kind flag is true.
            attachments.SetBinding(VisualElement.IsVisibleProperty, "HasAttachment");

            // Image attachment
            var imageFrame = new Frame
            {
                Padding = new Thickness(0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0, 0, 0, 4)
            };
            imageFrame.SetBinding(VisualElement.IsVisibleProperty, "HasImageAttachment");

            var imageGrid = new Grid { BackgroundColor = hitTestBackground };
            imageGrid.GestureRecognizers.Add(CreateAttachmentTap());

            var imageStack = new StackLayout();

            // The preview is fixed at 200 by 200 and cropped to fill, whatever size the bound
            // URL's image has.
            var previewImage = new Image
            {
                HeightRequest = 200,
                WidthRequest = 200,
                Aspect = Aspect.AspectFill
            };
            previewImage.SetBinding(Image.SourceProperty, "AttachmentPreviewImage");
            imageStack.Children.Add(previewImage);

            var imageFileName = new Label
            {
                FontSize = 12,
                TextColor = fileNameColor,
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0, 6, 0, 0)
            };
            imageFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            imageStack.Children.Add(imageFileName);

            imageGrid.Children.Add(imageStack);
            imageFrame.Content = imageGrid;
            attachments.Children.Add(imageFrame);

            // Video attachment
            var videoFrame = new Frame
            {
                Padding = new Thickness(0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0, 0, 0, 4)
            };
            videoFrame.SetBinding(VisualElement.IsVisibleProperty, "HasVideoAttachment");

            var videoGrid = new Grid { BackgroundColor = hitTestBackground };
            videoGrid.GestureRecognizers.Add(CreateAttachmentTap());

            var videoStack = new StackLayout();

            // The video card shows no frame from the video, only a black rounded square with a
            // centred play icon.
            var videoBorder = new Border
            {
                StrokeThickness = 0,
                Background = Brush.Black,
                Stroke = Brush.Transparent,
                Padding = new Thickness(0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
            };

            var videoSurface = new Grid
            {
                HeightRequest = 200,
                WidthRequest = 200
            };
            videoSurface.Children.Add(new Image
            {
                Source = ImageSource.FromFile("playicon.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                HeightRequest = 72,
                WidthRequest = 72
            });
            videoBorder.Content = videoSurface;
            videoStack.Children.Add(videoBorder);

            var videoFileName = new Label
            {
                FontSize = 12,
                TextColor = fileNameColor,
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0, 6, 0, 0)
            };
            videoFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            videoStack.Children.Add(videoFileName);

            videoGrid.Children.Add(videoStack);
            videoFrame.Content = videoGrid;
            attachments.Children.Add(videoFrame);

            // Document attachment
            var documentFrame = new Frame
            {
                Padding = new Thickness(0),
                HasShadow = false,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Margin = new Thickness(0, 0, 0, 4)
            };
            documentFrame.SetBinding(VisualElement.IsVisibleProperty, "HasDocumentAttachment");

            // The Auto column fits the 40-unit icon and its margin, and the file name takes the
            // rest, truncated at the tail.
            var documentGrid = new Grid
            {
                BackgroundColor = hitTestBackground,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            documentGrid.GestureRecognizers.Add(CreateAttachmentTap());

            var documentIcon = new Image
            {
                Source = ImageSource.FromFile("document.png"),
                HeightRequest = 40,
                WidthRequest = 40,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(documentIcon, 0);
            documentGrid.Children.Add(documentIcon);

            var documentFileName = new Label
            {
                FontSize = 12,
                TextColor = fileNameColor,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(documentFileName, 1);
            documentFileName.SetBinding(Label.TextProperty, "AttachmentFileNameSafe");
            documentGrid.Children.Add(documentFileName);

            documentFrame.Content = documentGrid;
            attachments.Children.Add(documentFrame);

            content.Children.Add(attachments);

            // Message text + time
            var textGrid = new Grid
            {
                RowSpacing = 12,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            Grid.SetRow(textGrid, 2);

            var messageLabel = new Label
            {
                FontSize = 15,
                TextColor = Color.FromArgb("#F2F2F3"),
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(messageLabel, 0);
            messageLabel.SetBinding(Label.TextProperty, "Message.Message");
            // Hidden when the text is blank, so an attachment-only message shows just its card and
            // time.
            messageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMessage");
            textGrid.Children.Add(messageLabel);

            var timeLabel = new Label
            {
                FontSize = 8,
                TextColor = Color.FromArgb("#7B7D82"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End
            };
            Grid.SetRow(timeLabel, 1);
            // The time sits in its own row below the text, so it stays in place when the message
            // label is hidden.
            timeLabel.SetBinding(Label.TextProperty, "DisplayDateTime");
            textGrid.Children.Add(timeLabel);

            content.Children.Add(textGrid);

            bubble.Content = content;
            root.Children.Add(bubble);

            return root;
        });
    }

    private IValueConverter? ResolveAvatarConverter()
    {
        // Page resources are checked before application resources, so a page-level
        // AvatarImageConverter overrides a shared one. A resource under that key that is not an
        // IValueConverter yields null.
        if (Resources.TryGetValue("AvatarImageConverter", out var local))
        {
            return local as IValueConverter;
        }

        if (Application.Current?.Resources.TryGetValue("AvatarImageConverter", out var shared) == true)
        {
            return shared as IValueConverter;
        }

        return null;
    }

    // Handle attachments and notify UI
    private void OnViewModelPropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        // Clearing the draft empties the preview at once without the async path, and any new draft
        // rebuilds it.
        if (e.PropertyName == nameof(GroupChatViewModel.PendingAttachment))
        {
            if (_viewModel.PendingAttachment is null)
            {
                PendingAttachmentPreviewImages.Clear();
            }
            else
            {
                _ = RefreshPendingAttachmentPreviewAsync();
            }
        }
    }

    /// <summary>
    /// Matches one or more consecutive digits.
    /// </summary>
    [GeneratedRegex("\\d+")]
    private static partial Regex DigitsRegex();

    /// <summary>
    /// Matches an optional http or https scheme, one of the listed hosts and an optional "+",
    /// "joinchat/" or "s/" prefix. Group 1 captures the following run of letters, digits,
    /// underscores and hyphens, and matching ignores case.
    /// </summary>
    [GeneratedRegex(@"(?:(?:https?://)?(?:(?:www|chat)\.telegram\.(?:me|dog)|t\.me)/(?:\+|joinchat/|s/)?([A-Za-z0-9_-]+))", RegexOptions.IgnoreCase)]
    private static partial Regex TelegramInviteRegex();

    // Audio attachment detection helper
    private static bool IsAudioAttachment(string? fileName, string? contentType)
    {
        // The content type is checked first and accepts "audio" anywhere in it. Otherwise the
        // lowercased extension decides, e.g. "Voice.M4A" gives ".m4a" and true, while "notes"
        // gives an empty extension and false.
        if (!string.IsNullOrWhiteSpace(contentType) &&
            contentType.Contains("audio", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        // Typical audio formats you record / share in chat
        return ext == ".m4a" ||
               ext == ".mp3" ||
               ext == ".wav" ||
               ext == ".aac" ||
               ext == ".ogg" ||
               ext == ".wma";
    }

    // Rebuilds the preview for the pending attachment
    private async Task RefreshPendingAttachmentPreviewAsync()
    {
        var attachment = _viewModel.PendingAttachment;

        // Clearing first means a preview from the previous draft never lingers while the new one
        // loads, and every early return below leaves it empty.
        PendingAttachmentPreviewImages.Clear();

        if (attachment is null)
        {
            return;
        }

        // Audio drafts get no preview at all.
        if (IsAudioAttachment(attachment.FileName, attachment.ContentType))
        {
            return;
        }

        var sourcePath = attachment.FilePath;

        // A draft with no path or with a file that no longer exists falls back to its content
        // stream, and this branch applies the same content-type check as below.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            if (IsImage(attachment))
            {
                await ProcessMemoryStreamAsync(attachment);
            }

            return;
        }

        // Check if this is an image
        bool isImage = IsImage(attachment);

        // A draft on disk gets a preview only when IsImage accepts its content type. Otherwise the
        // cleared collection stays empty.
        if (isImage)
        {
            await ProcessImageAsync(attachment, sourcePath);
        }
    }

    /// <summary>
    /// The file is read fully on a worker thread so a large image doesn't block the UI. The
    /// collection is bound to the UI, so it is changed only on the main thread.
    /// </summary>
    private async Task ProcessImageAsync(AttachmentDraftViewModel attachment, string sourcePath)
    {
        try
        {
            // Load image on background thread
            var imageBytes = await Task.Run(() => File.ReadAllBytes(sourcePath));

            // Set preview on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Clearing again inside the callback keeps the collection at one item even when
                // overlapping refreshes each post a result, and the last callback to run wins.
                PendingAttachmentPreviewImages.Clear();
                // The factory returns a new MemoryStream over the same bytes on each call, so the
                // image source can be read again after an earlier stream was consumed.
                PendingAttachmentPreviewImages.Add(ImageSource.FromStream(() => new MemoryStream(imageBytes)));
            });
        }
        catch (Exception ex)
        {
            //  Clear preview on error
            MainThread.BeginInvokeOnMainThread(() => PendingAttachmentPreviewImages.Clear());
            System.Diagnostics.Debug.WriteLine($"[Preview] Error loading image: {ex.Message}");
        }
    }

    private async Task ProcessMemoryStreamAsync(AttachmentDraftViewModel attachment)
    {
        // Without a stream nothing is shown, and the caller has already cleared the collection.
        if (attachment.ContentStream is null)
        {
            return;
        }

        try
        {
            using var memory = new MemoryStream();

            // Rewinding undoes any earlier read that left the position at the end, while a
            // non-seekable stream is copied from its current position. The draft's stream is left
            // open here, and only the local copy is disposed.
            if (attachment.ContentStream.CanSeek)
            {
                attachment.ContentStream.Position = 0;
            }

            await attachment.ContentStream.CopyToAsync(memory);

            // ToArray copies the buffer, so the bytes captured by the preview outlive the disposed
            // MemoryStream.
            var bytes = memory.ToArray();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                PendingAttachmentPreviewImages.Clear();
                PendingAttachmentPreviewImages.Add(ImageSource.FromStream(() => new MemoryStream(bytes)));
            });
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(() => PendingAttachmentPreviewImages.Clear());
            System.Diagnostics.Debug.WriteLine($"[Preview] Error loading content stream: {ex.Message}");
        }
    }

    // Detect if attachment is an image
    private static bool IsImage(AttachmentDraftViewModel attachment)
    {
        // Decides from the content type alone: "image/png" and "IMAGE/JPEG" return true, while a
        // blank type returns false even for a file named "a.png".
        if (string.IsNullOrWhiteSpace(attachment.ContentType))
        {
            return false;
        }

        var contentType = attachment.ContentType.ToLowerInvariant();
        return contentType.Contains("image");
    }
}
