/*
 * Holds the Base64 AES key and IV for one encrypted file, plus its chat, user and chat type; the
 * strings start empty, not null.
 */
namespace Terminus.DAL.Models.LocalModels.Files
{
    public class EncryptedFileMetaDto
    {
        public string AesKeyBase64 { get; set; } = "";
        public string IvBase64     { get; set; } = "";
        public Guid   ChatId       { get; set; }
        public Guid   UserId       { get; set; }
        public string ChatType     { get; set; } = "";
    }
}
