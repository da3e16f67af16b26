/*
 * The HTTP transport: JSON bodies over HttpClient, replies read as the caller's response type.
 * The WithJWT calls send "Authorization: Bearer" with the token kept in SecureStorage under
 * "auth"; every call carries GlobalSettings.API_KEY as "X-Api-Key" when one is set. A 401 on a
 * token-bearing call goes to IUnauthorizedHandler, and any failing status throws. The upload encrypts the file with the
 * given key and IV and posts the ciphertext with its meta (sealed by IEncryptionService) as
 * multipart.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.DAL.Models.LocalModels.Files;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.Api
{
    public class ApiService : IApiService
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading; the same options are
        /// used for request bodies and replies, so both sides match.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// One client per service instance, reused for every request.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        private readonly IUnauthorizedHandler _unauthorizedHandler;
        private readonly IEncryptionService _encryptionService;

        public ApiService(IUnauthorizedHandler unauthorizedHandler, IEncryptionService encryptionService)
        {
            _unauthorizedHandler = unauthorizedHandler;
            _encryptionService = encryptionService;
        }

        /// <summary>
        /// A plain POST that carries no bearer token, so a 401 here only throws.
        /// </summary>
        public Task<TResponse> SendRequestAsync<TRequest, TResponse>(string url, TRequest model)
        {
            return SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(model, options: JsonOptions) }, false);
        }

        public Task<TResponse> SendRequestAsyncWithJWT<TRequest, TResponse>(string url, TRequest model)
        {
            return SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(model, options: JsonOptions) }, true);
        }

        public Task<TResponse> SendGetRequestAsyncWithJWT<TResponse>(string url)
        {
            return SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Get, url), true);
        }

        public async Task<TResponse> UploadEncryptedFileWithEncryptedMetaAsync<TResponse>(string url, Guid chatId, string filePath,
            string originalFileName, string mime, byte[] aesKey, byte[] iv, string chatType, Guid userId)
        {
            // The whole ciphertext is buffered in memory before sending. This stream is disposed
            // with the request, because disposing the request disposes its content.
            var encrypted = new MemoryStream();
            await using (var input = File.OpenRead(filePath))
            {
                await _encryptionService.EncryptFileAsync(input, encrypted, aesKey, iv);
            }
            // Rewinding is needed because encryption left the position at the end; without it the
            // file part would be sent empty.
            encrypted.Position = 0;

            // The file's key and IV travel only inside this meta, which Encrypt seals as one
            // Base64 string under the app key.
            var meta = new EncryptedFileMetaDto
            {
                AesKeyBase64 = Convert.ToBase64String(aesKey),
                IvBase64 = Convert.ToBase64String(iv),
                ChatId = chatId,
                UserId = userId,
                ChatType = chatType
            };

            var file = new StreamContent(encrypted);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The form has two parts: "file", carrying the original file name, and "meta".
            var form = new MultipartFormDataContent
            {
                { file, "file", originalFileName },
                { new StringContent(_encryptionService.Encrypt(meta)), "meta" }
            };

            return await SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, url) { Content = form }, true);
        }

        private async Task<TResponse> SendAsync<TResponse>(HttpRequestMessage request, bool withJwt)
        {
            // Disposing the request also disposes its content, including the multipart form and
            // the encrypted stream.
            using (request)
            {
                if (withJwt)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await SecureStorage.GetAsync("auth"));
                if (!string.IsNullOrEmpty(GlobalSettings.Instance.API_KEY))
                    request.Headers.Add("X-Api-Key", GlobalSettings.Instance.API_KEY);

                using var response = await _httpClient.SendAsync(request);

                // The handler runs before EnsureSuccessStatusCode, so after a 401 the caller still
                // gets an HttpRequestException.
                if (withJwt && response.StatusCode == HttpStatusCode.Unauthorized)
                    await _unauthorizedHandler.HandleUnauthorizedAsync($"401 from {request.RequestUri}");

                response.EnsureSuccessStatusCode();

                var body = await response.Content.ReadAsStringAsync();
                // An empty body, as with 204 No Content, returns default(TResponse), which is null
                // for reference types.
                return string.IsNullOrEmpty(body) ? default! : JsonSerializer.Deserialize<TResponse>(body, JsonOptions)!;
            }
        }
    }
}
