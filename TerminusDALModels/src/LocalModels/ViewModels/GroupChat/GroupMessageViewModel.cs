/*
 * Adapts one stored group-chat message for display, turning its text, attachment, sending state,
 * sent time and sender into ready-to-bind values. The constructor subscribes to the message's
 * change events and then fills every cached field through the Recalc methods, so the read-only
 * display properties are valid from the start. When the message later reports a change, the
 * matching Recalc runs first and only then are the dependent property names raised, so bindings
 * read fresh values. Only the bubble width can be set from outside.
 */
using Microsoft.Maui.Controls;
using System;
using System.ComponentModel;
using System.IO;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.Settings;

namespace Terminus.DAL.Models.LocalModels.ViewModels.GroupChat
{
    public class GroupMessageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 0 and is set to 400 by the constructor; UpdateBubbleWidth replaces it with a
        /// share of the page width.
        /// </summary>
        private double _maxBubbleWidth;

        /// <summary>
        /// Cached results of the Recalc methods; the public display properties just return these
        /// fields, so they change only when a Recalc runs.
        /// </summary>
        private AttachmentKind _attachmentKind;
        private ImageSource _attachmentPreviewImage;
        private string _message;
        private bool _hasMessage;
        private bool _hasAttachment;
        private bool _hasImageAttachment;
        private bool _hasVideoAttachment;
        private bool _hasDocumentAttachment;
        private string _attachmentFileNameSafe;

        private string _displayTime;
        private string _displayDateTime;
        private string _statusText;
        private bool _isLoaderVisible;
        private bool _hasStatusText;

        // ------------------------------
        // Sender info
        // ------------------------------
        private string _senderFullName;
        private object _senderAvatar;

        public GroupChatMessage Model { get; }

        public GroupMessageAttachment Attachment => Model.Attachment;
        public Guid? SenderId => Model.RealSenderId;

        /// <summary>
        /// Evaluated on every read rather than cached, and no change notification is ever raised
        /// for it.
        /// </summary>
        public bool IsCurrentUser =>
            Model.RealSenderId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID;

        public double MaxBubbleWidth
        {
            get => _maxBubbleWidth;
            set
            {
                // Changes of 0.1 or less are ignored, so small layout jitter raises nothing; for
                // example 312.00 to 312.05 keeps the old value.
                if (Math.Abs(_maxBubbleWidth - value) > 0.1)
                {
                    _maxBubbleWidth = value;
                    OnPropertyChanged(nameof(MaxBubbleWidth));
                }
            }
        }

        // ------------------------------
        // Constructor
        // ------------------------------
        public GroupMessageViewModel(GroupChatMessage msg)
        {
            Model = msg;

            // Subscribed before the first calculations so no later model change is missed; the
            // handler reacts to only five property names.
            Model.PropertyChanged += OnModelPropertyChanged;

            // Because the field starts at 0 the setter stores 400 and raises, but nothing can be
            // listening yet inside the constructor.
            MaxBubbleWidth = 400;

            // Первые расчёты
            RecalcMessage();
            RecalcAttachment();
            RecalcStatus();
            RecalcTime();
            RecalcSender();
        }

        public void UpdateBubbleWidth(double pageWidth)
        {
            // Bubbles may take 80 percent of the page, so a page 390 wide gives 312.
            MaxBubbleWidth = pageWidth * 0.8;
        }

        // ============================================================
        // ОБРАБОТЧИК ИЗМЕНЕНИЙ ИЗ МОДЕЛИ
        // ============================================================
        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each case recomputes its group of cached fields before raising, since raising first
            // would let bindings read stale values; names not listed here are ignored.
            switch (e.PropertyName)
            {
                case nameof(GroupChatMessage.StateStatus):
                    RecalcStatus();
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(IsLoaderVisible));
                    OnPropertyChanged(nameof(HasStatusText));
                    break;

                case nameof(GroupChatMessage.Message):
                    RecalcMessage();
                    OnPropertyChanged(nameof(Message));
                    OnPropertyChanged(nameof(HasMessage));
                    break;

                case nameof(GroupChatMessage.Attachment):
                    RecalcAttachment();
                    // Attachment is a pass-through to the model, but it is raised too so bindings
                    // on its members refresh.
                    OnPropertyChanged(nameof(Attachment));
                    OnPropertyChanged(nameof(HasAttachment));
                    OnPropertyChanged(nameof(AttachmentKind));
                    OnPropertyChanged(nameof(HasImageAttachment));
                    OnPropertyChanged(nameof(HasVideoAttachment));
                    OnPropertyChanged(nameof(HasDocumentAttachment));
                    OnPropertyChanged(nameof(AttachmentFileNameSafe));
                    OnPropertyChanged(nameof(AttachmentPreviewImage));
                    break;

                case nameof(GroupChatMessage.SentAt):
                    RecalcTime();
                    OnPropertyChanged(nameof(DisplayTime));
                    OnPropertyChanged(nameof(DisplayDateTime));
                    break;

                case nameof(GroupChatMessage.Sender):
                    RecalcSender();
                    OnPropertyChanged(nameof(SenderFullName));
                    OnPropertyChanged(nameof(SenderAvatar));
                    break;
            }
        }

        // ============================================================
        // ВИДИМЫЕ СВОЙСТВА
        // ============================================================

        public Guid Id => Model.Id;

        public string Message => _message;
        public bool HasMessage => _hasMessage;

        public bool HasAttachment => _hasAttachment;
        public bool HasImageAttachment => _hasImageAttachment;
        public bool HasVideoAttachment => _hasVideoAttachment;
        public bool HasDocumentAttachment => _hasDocumentAttachment;
        public string AttachmentFileNameSafe => _attachmentFileNameSafe;
        public ImageSource AttachmentPreviewImage => _attachmentPreviewImage;
        public AttachmentKind AttachmentKind => _attachmentKind;

        public string DisplayTime => _displayTime;
        public string DisplayDateTime => _displayDateTime;
        public string StatusText => _statusText;

        public bool IsLoaderVisible => _isLoaderVisible;
        public bool HasStatusText => _hasStatusText;

        // ------------------------------
        // Public Properties
        // ------------------------------
        /// <summary>
        /// Полное имя отправителя
        /// </summary>
        public string SenderFullName => _senderFullName;

        /// <summary>
        /// Аватар отправителя
        /// </summary>
        public object SenderAvatar => _senderAvatar;

        // ============================================================
        // RECALC
        // ============================================================

        private void RecalcMessage()
        {
            // A null message becomes an empty string; whitespace-only text is kept as is but
            // counts as no message, so "  " gives HasMessage false.
            _message = Model.Message ?? string.Empty;
            _hasMessage = !string.IsNullOrWhiteSpace(_message);
        }

        private void RecalcAttachment()
        {
            var a = Model.Attachment;

            // With no attachment DetectKind returns Other, so all three kind flags below end up
            // false.
            _hasAttachment = a != null;

            _attachmentKind = DetectKind(a);

            // Отдельные bool'ы для биндингов в XAML
            _hasImageAttachment = _attachmentKind == AttachmentKind.Image;
            _hasVideoAttachment = _attachmentKind == AttachmentKind.Video;
            _hasDocumentAttachment = _attachmentKind == AttachmentKind.Document;

            // Falls back to "file" when there is no attachment or it has no file name.
            _attachmentFileNameSafe = a?.FileName ?? "file";
            _attachmentPreviewImage = BuildAttachmentPreviewImage(a, _attachmentKind);
        }

        private void RecalcStatus()
        {
            StateStatus? status = Model.StateStatus;

            // A null status or any value not listed gives empty text, which turns HasStatusText
            // off.
            _statusText = status switch
            {
                StateStatus.Created => "Combine data",
                StateStatus.Encrypted => "Encrypting",
                StateStatus.Sended => "Sending",
                StateStatus.Uploading => "Uploading file",
                StateStatus.Uploaded => "Uploaded",
                StateStatus.Deleted => "Deleting",
                _ => ""
            };

            // Uploaded is the only listed state that shows text without the loader; null and
            // unlisted states show neither.
            _isLoaderVisible =
                status == StateStatus.Created ||
                status == StateStatus.Encrypted ||
                status == StateStatus.Sended ||
                status == StateStatus.Uploading ||
                status == StateStatus.Deleted;

            _hasStatusText = !string.IsNullOrEmpty(_statusText);
        }

        private void RecalcTime()
        {
            // Converts to local time so the day comparisons below use the viewer's calendar.
            var local = Model.SentAt.ToLocalTime();

            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            _displayTime = local.ToString("HH:mm");

            // Example: a message sent today at 14:05 shows "14:05", one sent yesterday shows
            // "Yesterday, 14:05", and earlier ones show "03.02, 14:05" with day and month but no
            // year; DisplayTime always holds just the time.
            if (local.Date == today)
                _displayDateTime = local.ToString("HH:mm");
            else if (local.Date == yesterday)
                _displayDateTime = $"Yesterday, {local:HH:mm}";
            else
                _displayDateTime = local.ToString("dd.MM, HH:mm");
        }

        private void RecalcSender()
        {
            // A missing sender shows as "Unknown" with a null avatar.
            _senderFullName = Model.Sender?.FullName ?? "Unknown";
            _senderAvatar = Model.Sender?.Avatar;
        }

        // ============================================================
        // ИНИЦИАЛИЗАЦИЯ ВЛОЖЕНИЯ
        // ============================================================

        private static AttachmentKind DetectKind(GroupMessageAttachment a)
        {
            if (a == null) return AttachmentKind.Other;

            // The MIME type decides when present and is compared case-insensitively, so
            // "IMAGE/PNG" is Image and any other non-empty type such as "application/pdf" is
            // Document without looking at the file name.
            var type = (a.FileType ?? "").ToLowerInvariant();

            if (type.StartsWith("image/")) return AttachmentKind.Image;
            if (type.StartsWith("video/")) return AttachmentKind.Video;
            if (!string.IsNullOrEmpty(type)) return AttachmentKind.Document;

            // Reached only when the type is null or empty; the file name is preferred over the
            // local path, so "clip.MOV" gives ".mov" and Video, while a name without a known
            // extension is a Document.
            var ext = Path.GetExtension(a.FileName ?? a.LocalFilePath ?? "")?.ToLowerInvariant();

            if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp")
                return AttachmentKind.Image;

            if (ext is ".mp4" or ".mov" or ".avi" or ".mkv")
                return AttachmentKind.Video;

            return AttachmentKind.Document;
        }

        private static ImageSource BuildAttachmentPreviewImage(
            GroupMessageAttachment a,
            AttachmentKind kind)
        {
            // The thumbnail is decoded once and its bytes are captured; the factory opens a new
            // stream over them on each call, so the image can be loaded again.
            if (a?.ThumbnailBase64 != null)
            {
                // Invalid Base64 throws inside the try and is swallowed, so a bad thumbnail falls
                // through to the placeholder.
                try
                {
                    byte[] bytes = Convert.FromBase64String(a.ThumbnailBase64);
                    return ImageSource.FromStream(() => new MemoryStream(bytes));
                }
                catch { }
            }

            // Other and Document share the document icon, so a message without an attachment also
            // gets it.
            string placeholder = kind switch
            {
                AttachmentKind.Image => "picturetemplate.png",
                AttachmentKind.Video => "playicon.png",
                _ => "document.png"
            };

            // The file name converts implicitly to an ImageSource that loads the image from the
            // app's files.
            return placeholder;
        }

        // ============================================================
        // PROPERTY CHANGED
        // ============================================================

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoked through a null check, so raising with no subscribers does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName)
            );
    }
}
