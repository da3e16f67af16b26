/*
 * Holds a group message's file attachment: the encrypted file URL and key, an optional IV, name,
 * type, hash, and optional thumbnail, size and local path; MessageId ties it to its
 * GroupChatMessage.
 */
using System.ComponentModel.DataAnnotations;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats
{
    public class GroupMessageAttachment
    {
        [Key]
        public Guid Id { get; set; }
        public Guid? MessageId { get; set; }
        public virtual GroupChatMessage? Message { get; set; }
        /// <summary>
        /// Required strings start empty rather than null.
        /// </summary>
        public string EncryptedFileUrl { get; set; } = string.Empty;
        public string EncryptedFileKey { get; set; } = string.Empty;
        public string? EncryptedFileIV { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public string FileHash { get; set; } = string.Empty;
        public string? ThumbnailBase64 { get; set; }
        public long? FileSize { get; set; }
        public string? LocalFilePath { get; set; }
    }
}
