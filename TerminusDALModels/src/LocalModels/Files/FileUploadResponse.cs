/*
 * Upload reply; SecureUrl is null when the reply carries none.
 */
namespace Terminus.DAL.Models.LocalModels.Files
{
    public class FileUploadResponse
    {
        public string? SecureUrl { get; set; }
    }
}
