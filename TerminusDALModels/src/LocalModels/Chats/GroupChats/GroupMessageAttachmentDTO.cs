/*
 * Group chat form of the attachment shape: encrypted file location, key and IV, file details and
 * thumbnail. It is built empty or from a stored GroupMessageAttachment. The mapping copies every
 * field except the message navigation, which stays null. LocalFilePath is always reset to null, so
 * the on-device path must be set again after mapping.
 */
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

namespace Terminus.DAL.Models.LocalModels.Chats.GroupChats;

public class GroupMessageAttachmentDTO
{
    [Key] public Guid Id { get; set; }
    public string EncryptedFileUrl { get; set; } = string.Empty;
    public string EncryptedFileKey { get; set; } = string.Empty;
    public string EncryptedFileIV  { get; set; }
    public Guid?  MessageId        { get; set; }
    public virtual GroupChatMessageDTO? Message { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public long?  FileSize { get; set; }
    public string FileHash { get; set; } = string.Empty;
    public string? ThumbnailBase64 { get; set; }
    public string? LocalFilePath   { get; set; }

    public GroupMessageAttachmentDTO() { }

    /// <summary>
    /// A null a throws NullReferenceException at its first read.
    /// </summary>
    public GroupMessageAttachmentDTO(GroupMessageAttachment a)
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
