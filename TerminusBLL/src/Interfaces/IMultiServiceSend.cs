/*
 * Declares sending requests to an API endpoint and getting back a TeldevikResult that wraps the
 * typed response. SendRequest and SendGetRequest take the endpoint and, in one overload, a
 * payload. Each SendRequestMulty overload also names a SignalR channel. The longer overloads add a
 * target username, a unique id as a Guid or a string, a call id, an E2EE session key and a device
 * id. In every overload the channel and the endpoint come last.
 */
using Teldevik.Infrastructure;

namespace Terminus.BLL.Interfaces;

public interface IMultiServiceSend
{
    Task<TeldevikResult<TResponse>> SendRequest<TRequest, TResponse>(TRequest data, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequest<TResponse>(string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendGetRequest<TResponse>(string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TResponse>(string signalRChannel,string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername,string signalRChannel, string apiEndpoint);
    /// <summary>
    /// This overload and the one taking a string uniqueId differ only in that parameter's type, so
    /// a Guid argument picks this one and a string picks the other.
    /// </summary>
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, Guid uniqueId, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, Guid uniqueId, string uniqueDeviceId, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, string uniqueId, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, Guid uniqueId, Guid callId, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, string uniqueId, Guid callId, string signalRChannel, string apiEndpoint);
    /// <summary>
    /// The session overloads pass an E2eeSessionKey; they come with or without a call id, and one
    /// of them adds a device id before the channel.
    /// </summary>
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, string uniqueId, Guid callId, Terminus.DAL.Models.LocalModels.Encryption.E2eeSessionKey session, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, string uniqueId, Terminus.DAL.Models.LocalModels.Encryption.E2eeSessionKey session, string signalRChannel, string apiEndpoint);
    Task<TeldevikResult<TResponse>> SendRequestMulty<TRequest, TResponse>(TRequest data, string targetUsername, string uniqueId, Guid callId, Terminus.DAL.Models.LocalModels.Encryption.E2eeSessionKey session, string uniqueDeviceId, string signalRChannel, string apiEndpoint);
}
