/*
 * Sends requests to the server either over the SignalR hub connection or over JWT-authenticated
 * HTTP, and hands back the outcome as a TeldevikResult instead of throwing. SendRequest and
 * SendGetRequest go straight to HTTP, at GlobalSettings.Instance.SERVER_URL joined with the
 * endpoint path. Each SendRequestMulty overload first checks whether the hub reports IsConnected.
 * If so, it invokes the hub with the stored "auth" value and that overload's identifiers. If the
 * hub call throws, it logs the message and repeats the request over HTTP with data. Exceptions
 * from the HTTP path are logged to Slack and returned inside the result, so callers check the
 * result rather than catch.
 */
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.Encryption;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;
using Microsoft.Maui.Storage;
using Microsoft.AspNetCore.SignalR.Client;

namespace Terminus.BLL.Services.ConnectionServices.MultiSend
{
    public class MultiServiceSend : IMultiServiceSend
    {
        /// <summary>
        /// Its IsConnected flag is read fresh on every SendRequestMulty call and decides whether
        /// the hub is tried before HTTP. The direct SendRequest and SendGetRequest methods never
        /// touch it.
        /// </summary>
        private readonly ICentralHubClient _hubClient;
        /// <summary>
        /// Performs every HTTP exchange, both for the direct methods and as the fallback of each
        /// SendRequestMulty overload.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Receives only ex.Message from each caught exception, so stack traces and inner
        /// exceptions do not reach the log.
        /// </summary>
        private readonly ISlackLogger _slackLogger;

        public MultiServiceSend(
            ICentralHubClient hubClient,
            IApiService apiService,
            ISlackLogger slackLogger)
        {
            _hubClient = hubClient;
            _apiService = apiService;
            _slackLogger = slackLogger;
        }

        /// <summary>
        /// Sends data to SERVER_URL followed by apiEndpoint, joined by plain concatenation with
        /// nothing inserted between them. For example, with SERVER_URL ending in "/api", an
        /// endpoint of "/chats" gives "/api/chats", while "chats" gives "/apichats".
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequest<TRequest, TResponse>(TRequest data, string apiEndpoint)
        {
            try
            {
                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                // The deserialized response becomes the result's value; failures reach the caller
                // only through the exception branch below.
                return new TeldevikResult <TResponse>(response);
            }
            catch (Exception ex)
            {
                // The log call is awaited before the result is built, so if LogAsync itself
                // throws, that exception escapes to the caller instead of being wrapped.
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Variant without a payload: it uses the same JWT call with TRequest fixed to string and
        /// an empty string as the body.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequest<TResponse>(string apiEndpoint)
        {
            try
            {
                var response = await _apiService.SendRequestAsyncWithJWT<string, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", "");

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Uses the separate GET call, so no body is sent; the URL is built the same way as in
        /// SendRequest.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendGetRequest<TResponse>(string apiEndpoint)
        {
            try
            {
                var response = await _apiService.SendGetRequestAsyncWithJWT<TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}");

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// The hub path invokes the method named signalRChannel with (data, auth). The hub's reply
        /// is expected to already be a TeldevikResult and is returned unwrapped. The HTTP fallback
        /// posts the same data to apiEndpoint.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string signalRChannel, string apiEndpoint)
        {
            try
            {
                // When the hub is disconnected, control goes straight to the HTTP request without
                // logging anything.
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        // The token is read from SecureStorage on each call; when no "auth" entry
                        // exists, it comes back null and is passed to the hub as null.
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, data, auth);
                    }
                    catch (Exception ex)
                    {
                        // A hub failure is logged and swallowed here, so execution falls through
                        // to the HTTP request below and the caller sees only the HTTP outcome.
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                // Reached either because the hub was disconnected or because its invocation threw.
                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                // Catches what the HTTP request throws, since hub failures are handled by the
                // inner catch; the exception is logged and carried in the result.
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// No-payload form: the hub method receives only auth, and the HTTP fallback sends an empty
        /// string body, as in the single-argument SendRequest.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TResponse>(string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, auth);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<string, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", "");

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Differs from the three-argument overload above only by targetUsername, so a call that
        /// omits it binds to that overload without any error. The hub method receives
        /// (targetUsername, auth); data is not part of the hub call and reaches the server only
        /// through the HTTP fallback.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Hub arguments are positional in the order (targetUsername, auth, uniqueId), so the
        /// server method must declare them in that order; auth sits between the two identifiers
        /// rather than first or last.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, Guid uniqueId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Appends uniqueDeviceId after uniqueId, giving the hub (targetUsername, auth, uniqueId,
        /// uniqueDeviceId).
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, Guid uniqueId, string uniqueDeviceId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, uniqueDeviceId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Same hub argument order as the Guid overload, but uniqueId is a string. The compiler
        /// picks this overload when the third argument is a string and the Guid one when it is a
        /// Guid.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string uniqueId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Adds callId after uniqueId, so the hub receives (targetUsername, auth, uniqueId,
        /// callId).
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, Guid uniqueId, Guid callId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, callId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// String-uniqueId counterpart of the callId overload above, with the same hub argument
        /// order.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string uniqueId, Guid callId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, callId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// The E2eeSessionKey is passed as the fifth hub argument and serialized by the hub
        /// protocol with the rest. It is not part of the HTTP fallback, which sends only data.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string uniqueId, E2eeSessionKey session, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, session);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// The hub receives (targetUsername, auth, uniqueId, callId, session).
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string uniqueId, Guid callId, E2eeSessionKey session, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, callId, session);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }

        /// <summary>
        /// Here uniqueDeviceId goes last, after session, whereas the Guid-uniqueId overload places
        /// it directly after uniqueId. The server methods for these channels therefore take it at
        /// different positions.
        /// </summary>
        public async Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>
            (TRequest data, string targetUsername, string uniqueId, Guid callId, E2eeSessionKey session, string uniqueDeviceId, string signalRChannel, string apiEndpoint)
        {
            try
            {
                if (_hubClient.IsConnected)
                {
                    try
                    {
                        var auth = await SecureStorage.GetAsync("auth");
                        return await _hubClient.Connection.InvokeAsync<TeldevikResult<TResponse>>(signalRChannel, targetUsername, auth, uniqueId, callId, session, uniqueDeviceId);
                    }
                    catch (Exception ex)
                    {
                        await _slackLogger.LogAsync(ex.Message);
                    }
                }

                var response = await _apiService.SendRequestAsyncWithJWT<TRequest, TResponse>
                    ($"{GlobalSettings.Instance.SERVER_URL}{apiEndpoint}", data);

                return new TeldevikResult<TResponse>(response);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
                return new TeldevikResult<TResponse>(ex);
            }
        }
    }
}
