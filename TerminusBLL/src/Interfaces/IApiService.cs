/*
 * Declares a generic HTTP contract in which each call names its request and response types, so
 * callers get a typed response back. Separate methods cover plain sends, sends and gets marked
 * WithJWT, and a file upload.
 */

namespace Terminus.BLL.Interfaces {
    public interface IApiService {
        Task<TResponse> SendRequestAsync<TRequest, TResponse>(string url, TRequest model);
        Task<TResponse> SendRequestAsyncWithJWT<TRequest, TResponse>(string url, TRequest model);
        Task<TResponse> SendGetRequestAsyncWithJWT<TResponse>(string url);
        /// <summary>
        /// The caller supplies the AES key and IV as raw bytes, so key material must exist before
        /// this call. The method does not create it.
        /// </summary>
        Task<TResponse> UploadEncryptedFileWithEncryptedMetaAsync<TResponse>(
        string url,
        Guid chatId,
        string filePath,
        string originalFileName,
        string mime,
        byte[] aesKey,
        byte[] iv,
        string chatType,
        Guid userId
    );

    }
}
