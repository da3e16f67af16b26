/*
 * Wraps one private message for display by caching its text, attachment preview, sending status
 * and local time in backing fields that the read-only properties return. The constructor fills
 * every cache once through the four Recalc methods. After that, whenever the model raises
 * PropertyChanged, the matching Recalc runs and this object re-raises notifications for every
 * dependent property, so bindings never read a stale value. Bubble width is separate state that
 * the view sets through UpdateBubbleWidth.
 */
using System.IO;
using Terminus.DAL.Models.LocalModels.Support;
using Terminus.DAL;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using PrivateMessageAttachment = Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessageAttachment;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using GroupMessageAttachment = Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupMessageAttachment;

using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.DAL.Models.LocalModels.ViewModels.PrivateChat
{
    public class MessageViewModel : INotifyPropertyChanged
    {
        public PrivateMessage Model { get; }
        public PrivateMessageAttachment? Attachment => Model.Attachment;
        
        public MessageViewModel(PrivateMessage msg)
        {
            Model = msg;

            
            // Only a model that implements INotifyPropertyChanged is tracked; for any other model
            // every cached value stays as computed below.
            if (Model is INotifyPropertyChanged inpc)
                inpc.PropertyChanged += OnModelPropertyChanged;

            // The field starts at 0, so this default always passes the 0.1 threshold; no one can
            // be subscribed yet, so nothing is notified.
            MaxBubbleWidth = 400;

            // These calls must stay in the constructor: the getters only return backing fields,
            // which would otherwise hold null or false until the model first changes.
            RecalcMessage();
            RecalcAttachment();
            RecalcStatus();
            RecalcTime();
        }
        private double _maxBubbleWidth;
        
        public double MaxBubbleWidth
        {
            get => _maxBubbleWidth;
            set
            {
                // Changes of 0.1 or less are dropped without notification; for example, a page
                // width of 500 gives 400, equal to the default, so nothing is raised.
                if (Math.Abs(_maxBubbleWidth - value) > 0.1)
                {
                    _maxBubbleWidth = value;
                    OnPropertyChanged(nameof(MaxBubbleWidth));
                }
            }
        }

        public void UpdateBubbleWidth(double pageWidth)
        {
            // A bubble may take 80% of the page, so a 600-wide page gives a limit of 480.
            MaxBubbleWidth = pageWidth * 0.8;
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each case recomputes first and notifies afterwards, because the notified properties
            // read only the cached fields; model properties not listed here are ignored.
            switch (e.PropertyName)
            {
                case nameof(PrivateMessage.StateStatus):
                    RecalcStatus();
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(IsLoaderVisible));
                    OnPropertyChanged(nameof(HasStatusText));
                    break;

                case nameof(PrivateMessage.Message):
                    RecalcMessage();
                    OnPropertyChanged(nameof(Message));
                    OnPropertyChanged(nameof(HasMessage));
                    break;

                case nameof(PrivateMessage.Attachment):
                    RecalcAttachment();
                    // Attachment reads Model.Attachment directly and needs no recalculation, but
                    // it is raised here so bindings to it refresh as well.
                    OnPropertyChanged(nameof(Attachment));
                    OnPropertyChanged(nameof(HasAttachment));
                    OnPropertyChanged(nameof(AttachmentKind));
                    OnPropertyChanged(nameof(HasImageAttachment));
                    OnPropertyChanged(nameof(HasVideoAttachment));
                    OnPropertyChanged(nameof(HasDocumentAttachment));
                    OnPropertyChanged(nameof(AttachmentFileNameSafe));
                    OnPropertyChanged(nameof(AttachmentPreviewImage));
                    break;

                case nameof(PrivateMessage.SentAt):
                    RecalcTime();
                    OnPropertyChanged(nameof(DisplayTime));
                    OnPropertyChanged(nameof(DisplayDateTime));
                    break;

            }
        }

        public Guid Id => Model.Id;


        

        private string _message;
        private bool _hasMessage;
        public string Message => _message;
        public bool HasMessage => _hasMessage;

        private bool _hasAttachment;
        private bool _hasImageAttachment;
        private bool _hasVideoAttachment;
        private bool _hasDocumentAttachment;
        private string _attachmentFileNameSafe;
        private ImageSource _attachmentPreviewImage;
        private AttachmentKind _attachmentKind;

        public bool HasAttachment => _hasAttachment;
        public bool HasImageAttachment => _hasImageAttachment;
        public bool HasVideoAttachment => _hasVideoAttachment;
        public bool HasDocumentAttachment => _hasDocumentAttachment;
        public string AttachmentFileNameSafe => _attachmentFileNameSafe;
        public ImageSource AttachmentPreviewImage => _attachmentPreviewImage;
        public AttachmentKind AttachmentKind => _attachmentKind;

        private string _displayTime;
        private string _displayDateTime;

        public string DisplayTime => _displayTime;
        public string DisplayDateTime => _displayDateTime;

        private string? _statusText;
        private bool _isLoaderVisible;
        private bool _hasStatusText;

        public string StatusText => _statusText;
        public bool IsLoaderVisible => _isLoaderVisible;
        public bool HasStatusText => _hasStatusText;

        private void RecalcMessage()
        {
            // Null becomes empty, and a whitespace-only message keeps its text while HasMessage is
            // false.
            _message = Model.Message ?? string.Empty;
            _hasMessage = !string.IsNullOrWhiteSpace(_message);
        }

        private void RecalcAttachment()
        {
            var att = Model.Attachment;

            _hasAttachment = att != null;

            // A null attachment yields Other, so HasAttachment and all three kind flags are false.
            _attachmentKind = DetectKind(att);
            _hasImageAttachment = _attachmentKind == AttachmentKind.Image;
            _hasVideoAttachment = _attachmentKind == AttachmentKind.Video;
            _hasDocumentAttachment = _attachmentKind == AttachmentKind.Document;

            // Falls back to "file" when there is no attachment or it has no file name.
            _attachmentFileNameSafe = att?.FileName ?? "file";
            _attachmentPreviewImage = BuildAttachmentPreviewImage(att, _attachmentKind);
        }

        private void RecalcStatus()
        {
            // Statuses not listed here get empty text, which makes HasStatusText false.
            _statusText = Model.StateStatus switch
            {
                StateStatus.Created => "Combine data",
                StateStatus.Encrypted => "Encrypting",
                StateStatus.Sended => "Sending",
                StateStatus.Uploading => "Uploading file",
                StateStatus.Uploaded => "Uploaded",
                StateStatus.Deleted => "Deleting",
                _ => ""
            };

            // Every status that has text shows the loader except Uploaded, which shows its text
            // alone; unlisted statuses show neither.
            _isLoaderVisible = Model.StateStatus is StateStatus.Created
                              or StateStatus.Encrypted
                              or StateStatus.Sended
                              or StateStatus.Deleted
                              or StateStatus.Uploading;

            _hasStatusText = !string.IsNullOrEmpty(_statusText);
        }

        private void RecalcTime()
        {
            // ToLocalTime treats a SentAt of Unspecified kind as UTC and leaves one of Local kind
            // unchanged.
            var sentLocal = Model.SentAt.ToLocalTime();
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            // DisplayTime is always the bare hours and minutes, whatever the day.
            _displayTime = sentLocal.ToString("HH:mm");

            // Dates are compared in local time: a message from 23:50 yesterday shows "Yesterday,
            // 23:50", while anything older, or later than today, shows day.month and time with no
            // year.
            if (sentLocal.Date == today)
                _displayDateTime = sentLocal.ToString("HH:mm");
            else if (sentLocal.Date == yesterday)
                _displayDateTime = $"Yesterday, {sentLocal:HH:mm}";
            else
                _displayDateTime = sentLocal.ToString("dd.MM, HH:mm");
        }

        private static AttachmentKind DetectKind(PrivateMessageAttachment a)
        {
            if (a == null)
                return AttachmentKind.Other;

            // The MIME type takes priority over the extension: any non-empty type that is not
            // image/ or video/, such as application/pdf, counts as a Document even when the name
            // ends in .png.
            var mime = (a.FileType ?? "").ToLowerInvariant();

            if (mime.StartsWith("image/"))
                return AttachmentKind.Image;

            if (mime.StartsWith("video/"))
                return AttachmentKind.Video;

            if (!string.IsNullOrEmpty(mime))
                return AttachmentKind.Document;

            // Reached only with a null or empty FileType. FileName is preferred, and LocalFilePath
            // is used only when FileName is null; case is ignored, so ".JPG" matches, and a name
            // without an extension ends as Document.
            var ext = Path.GetExtension(a.FileName ?? a.LocalFilePath ?? "")?.ToLowerInvariant();

            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp")
                return AttachmentKind.Image;

            if (ext == ".mp4" || ext == ".mov" || ext == ".avi")
                return AttachmentKind.Video;

            return AttachmentKind.Document;
        }
        /// <summary>
        /// Prefers the stored Base64 thumbnail and falls back to a bundled icon chosen by kind.
        /// </summary>
        private static ImageSource BuildAttachmentPreviewImage(PrivateMessageAttachment? a, AttachmentKind kind)
        {
            if (a?.ThumbnailBase64 != null)
            {
                try
                {
                    // The bytes are decoded once, and the factory creates a fresh MemoryStream on
                    // every load, so the image can be read more than once. Invalid Base64 makes
                    // FromBase64String throw, and the empty catch drops through to the icon.
                    var bytes = Convert.FromBase64String(a.ThumbnailBase64);
                    return ImageSource.FromStream(() => new MemoryStream(bytes));
                }
                catch
                {
                }
            }

            // Document and Other share document.png.
            string iconName = kind switch
            {
                AttachmentKind.Image => "picturetemplate.png",
                AttachmentKind.Video => "playicon.png",
                _ => "document.png"
            };

            // The string converts implicitly to a file-based ImageSource.
            return iconName;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised on whichever thread changed the model, because the handler above calls this
        /// directly.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
