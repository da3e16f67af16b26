/*
 * Flat form of a private message attachment: where the encrypted file lives, its key and IV, the
 * file details and an optional thumbnail. The mapping constructor copies every stored field from
 * the entity but leaves the Message navigation unset and clears LocalFilePath. A mapped object
 * therefore points to its message only through MessageId, and any on-device path must be filled in
 * after mapping.
 */
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat
{
    
    public class PrivateMessageAttachmentDTO
    {
        [Key] public Guid   Id { get; set; }
        public string EncryptedFileUrl { get; set; } = string.Empty;
        public string EncryptedFileKey { get; set; } = string.Empty;
        public string EncryptedFileIV  { get; set; }
        public Guid?  MessageId        { get; set; }
        public virtual PrivateMessageDTO? Message { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public long?  FileSize { get; set; }
        public string FileHash { get; set; } = string.Empty;
        public string? ThumbnailBase64 { get; set; }
        public string? LocalFilePath   { get; set; }

        public PrivateMessageAttachmentDTO() { }

        /// <summary>
        /// A null a throws NullReferenceException at its first read, because the constructor does
        /// not check for null.
        /// </summary>
        public PrivateMessageAttachmentDTO(PrivateMessageAttachment a)
        {
            Id               = a.Id;
            EncryptedFileUrl = a.EncryptedFileUrl;
            EncryptedFileKey = a.EncryptedFileKey;
            EncryptedFileIV  = a.EncryptedFileIV;
            MessageId        = a.MessageId;
            FileName         = a.FileName;
            FileType         = a.FileType;
            FileSize         = a.FileSize;
            FileHash         = a.FileHash;
            ThumbnailBase64  = a.ThumbnailBase64;
            LocalFilePath    = null;
        }
    }

}
