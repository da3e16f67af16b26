/*
 * Stored attachment of a private message: the encrypted file URL, key and IV, file name, type,
 * size and hash, an optional thumbnail and local path, and a link to its message through
 * MessageId. The mapping DTO copies every field except LocalFilePath.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

public class PrivateMessageAttachment
{
    [Key]
    public Guid   Id { get; set; }

    public string EncryptedFileUrl { get; set; } = string.Empty;
    public string EncryptedFileKey { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so unlike the URL and the key it starts as null.
    /// </summary>
    public string EncryptedFileIV  { get; set; }

    
    public Guid?  MessageId        { get; set; }
    public virtual PrivateMessage? Message { get; set; }

    public string FileName        { get; set; } = string.Empty;
    public string FileType        { get; set; } = string.Empty; 
    public long?  FileSize        { get; set; }          
    public string FileHash        { get; set; } = string.Empty;
    public string? ThumbnailBase64 { get; set; }                
    public string? LocalFilePath  { get; set; }                
}
